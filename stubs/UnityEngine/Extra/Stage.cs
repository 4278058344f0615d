// Stand-in for the Unity engine (extra parts the stage uses): Shader.Find and Material(Shader), data only.
namespace UnityEngine
{
    public sealed partial class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
    }

    public partial class Material
    {
        public Material(Shader shader) { name = shader ? shader.name : ""; }
    }
}
