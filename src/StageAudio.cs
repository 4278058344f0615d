using UnityEngine;

namespace DravaRio
{
    /// <summary>
    /// Music and effects on the app's GameObject, as exactly three sources: the presentation loop,
    /// the draw loop and one effects source that plays the start cue and the celebration. Music
    /// volume is music × fade × duck; effects volume is always the sound setting.
    /// </summary>
    public sealed class StageAudio : MonoBehaviour
    {
        Preferences settings;
        AudioSource presentation, draw, effects;
        AudioClip startCue, celebration;
        bool ducked;
        // Fades of the two music sources (0 presentation, 1 draw), timed with unscaled time.
        readonly float[] from = new float[2], to = new float[2], start = new float[2], length = new float[2];

        public void Initialize(Preferences settings)
        {
            this.settings = settings;
            presentation = Source("PresentationLoop");
            draw = Source("DrawLoop");
            effects = gameObject.AddComponent<AudioSource>();
            startCue = Resources.Load<AudioClip>("Audio/StartCue");
            celebration = Resources.Load<AudioClip>("Audio/WinnerCelebration");
            Apply();
        }

        AudioSource Source(string clip)
        {
            var source = gameObject.AddComponent<AudioSource>();
            source.clip = Resources.Load<AudioClip>("Audio/" + clip);
            source.loop = true;
            return source;
        }

        /// <summary>
        /// Stores new settings when given, then sets the volumes at once. It keeps the current
        /// fades and never restarts a source.
        /// </summary>
        public void Apply(Preferences settings = null)
        {
            if (settings != null) this.settings = settings;
            float music = this.settings.music * (ducked ? 0.2f : 1f);
            presentation.volume = music * Level(0);
            draw.volume = music * Level(1);
            effects.volume = this.settings.sound;
        }

        /// <summary>Lowers the music to 20% of its level; the next call restores it.</summary>
        public void Duck()
        {
            ducked = !ducked;
            Apply();
        }

        /// <summary>Plays the start cue, or the winner celebration once.</summary>
        public void Cue(bool celebration)
        {
            effects.Stop();
            effects.clip = celebration ? this.celebration : startCue;
            effects.loop = false;
            effects.Play();
        }

        public void Transition(ShowPhase phase)
        {
            switch (phase)
            {
                case ShowPhase.Starting:
                    // The draw loop starts from the beginning with a three-second rise while the
                    // presentation music fades out.
                    Fade(0, 0f, 0.3f);
                    draw.Play(); draw.time = 0f;
                    Fade(1, 1f, 3f, true);
                    break;
                case ShowPhase.Spinning:
                    // The draw loop goes on without a restart.
                    break;
                case ShowPhase.Revealing:
                    // Clears music and effects before the celebration impact.
                    Fade(0, 0f, 0.25f); Fade(1, 0f, 0.25f);
                    effects.Stop();
                    break;
                case ShowPhase.Results:
                    // A running celebration goes on; music stays silent.
                    Fade(0, 0f, 0.25f); Fade(1, 0f, 0.25f);
                    break;
                default:
                    // Ready, Intro and Ended play the presentation music, resuming it without a
                    // restart when it is already running. Intro keeps the cue played just before.
                    if (!presentation.isPlaying) presentation.Play();
                    Fade(0, 1f, 0.3f); Fade(1, 0f, 0.3f);
                    if (phase == ShowPhase.Ready) effects.Stop();
                    break;
            }
            Apply();
        }

        void Update()
        {
            // A music source that has faded out stops.
            if (to[0] == 0f && Level(0) == 0f && presentation.isPlaying) presentation.Stop();
            if (to[1] == 0f && Level(1) == 0f && draw.isPlaying) draw.Stop();
            Apply();
        }

        float Level(int i) => length[i] > 0f ? Mathf.Lerp(from[i], to[i], (Time.unscaledTime - start[i]) / length[i]) : to[i];

        void Fade(int i, float target, float seconds, bool fromSilence = false)
        {
            from[i] = fromSilence ? 0f : Level(i); to[i] = target; start[i] = Time.unscaledTime; length[i] = seconds;
        }
    }
}
