// LuckyNative: the program's own native plugin (the DllImport("LuckyNative") functions), in C with
// Debian's stb headers. LCPrepareImage is the real image work. Two parts stand in for the host
// this build has no native UI for: LCChoosePath is not a system picker but a prompt on standard
// error answered by one line of standard input, and the control window functions only keep its
// size as state (there is no native window to resize).
#define STB_IMAGE_IMPLEMENTATION
#define STB_IMAGE_STATIC
#define STBI_ONLY_PNG
#define STBI_ONLY_JPEG
#include <stb_image.h>
#define STB_IMAGE_RESIZE_IMPLEMENTATION
#define STB_IMAGE_RESIZE_STATIC
#include <stb_image_resize.h>
#define STB_IMAGE_WRITE_IMPLEMENTATION
#define STB_IMAGE_WRITE_STATIC
#include <stb_image_write.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>

static int english;
static int minimumWidth, minimumHeight, currentWidth, currentHeight;

static float clampf(float v, float lo, float hi) { return v < lo ? lo : v > hi ? hi : v; }

// Decodes a PNG or JPEG and writes a PNG; 0 on failure. square = 1: a square of side (shorter side
// / zoom), its centre moved across the slack by x (+1 = against the right edge) and y (+1 = against
// the top edge, Unity's up), scaled to edge×edge. square = 0: the whole image fitted within
// edge×edge, never enlarged. Paths are UTF-8 (passed to fopen as they are). Nothing here is shared
// between calls (stb_image keeps its failure reason per thread), so calls may run on any thread.
int LCPrepareImage(const char *input, const char *output, int edge, int square, float x, float y, float zoom)
{
    int w, h, n, left = 0, top = 0, cw, ch, ow, oh, ok = 0;
    if (!input || !output || edge < 1) return 0;
    unsigned char *pixels = stbi_load(input, &w, &h, &n, 4), *result;
    if (!pixels) return 0;
    if (square) {
        int side = (int)((w < h ? w : h) / clampf(zoom, 1, 1e6f) + .5f);
        if (side < 1) side = 1;
        left = (int)((w - side) * (1 + clampf(x, -1, 1)) / 2 + .5f);
        top = (int)((h - side) * (1 - clampf(y, -1, 1)) / 2 + .5f);
        cw = ch = side; ow = oh = edge;
    } else {
        float scale = w > edge || h > edge ? (w > h ? (float)edge / w : (float)edge / h) : 1;
        cw = w; ch = h; ow = (int)(w * scale + .5f); oh = (int)(h * scale + .5f);
        if (ow < 1) ow = 1;
        if (oh < 1) oh = 1;
    }
    unsigned char *crop = pixels + ((size_t)top * w + left) * 4;
    if (ow == cw && oh == ch) ok = stbi_write_png(output, ow, oh, 4, crop, w * 4);
    else if ((result = malloc((size_t)ow * oh * 4))) {
        ok = stbir_resize_uint8_srgb(crop, cw, ch, w * 4, result, ow, oh, ow * 4, 4, 3, 0) && stbi_write_png(output, ow, oh, 4, result, ow * 4);
        free(result);
    }
    stbi_image_free(pixels);
    return ok ? 1 : 0;
}

// Stands in for the system picker (kind 0 folder, 1 event package .zip, 2 image): a prompt on
// standard error, one line from standard input. Returns a malloc'd UTF-8 string without its line
// end or a trailing '/'; end of input or an empty line gives "" (cancelled). A terminal is put in
// line mode with echo for the answer and restored afterwards.
char *LCChoosePath(int kind)
{
    static const char *prompts[2][3] = {
        {"选择文件夹（输入路径，空行取消）：", "选择活动包 .zip（输入路径，空行取消）：", "选择图片 JPG / PNG（输入路径，空行取消）："},
        {"Choose a folder (type its path; an empty line cancels): ", "Choose an event package .zip (type its path; an empty line cancels): ", "Choose a JPG / PNG image (type its path; an empty line cancels): "}};
    size_t length = 0, capacity = 256;
    char *line = malloc(capacity), c;
    struct termios saved, lineMode;
    int terminal = isatty(0) && tcgetattr(0, &saved) == 0;
    if (!line) return NULL;
    if (terminal) { lineMode = saved; lineMode.c_lflag |= ICANON | ECHO; lineMode.c_iflag |= ICRNL; tcsetattr(0, TCSANOW, &lineMode); }
    fputs(prompts[english ? 1 : 0][kind < 0 || kind > 2 ? 0 : kind], stderr);
    fflush(stderr);
    // Byte by byte, so nothing past the line is taken from the host's own reads of standard input.
    while (read(0, &c, 1) == 1 && c != '\n') {
        if (length + 1 == capacity) { char *grown = realloc(line, capacity *= 2); if (!grown) break; line = grown; }
        line[length++] = c;
    }
    if (terminal) tcsetattr(0, TCSANOW, &saved);
    while (length > 0 && line[length - 1] == '\r') length--;
    while (length > 1 && line[length - 1] == '/') length--;
    line[length] = 0;
    return line;
}

void LCFree(void *value) { free(value); }

// 1 = English, 0 = Chinese: the language of the picker's prompts.
void LCSetLanguage(int value) { english = value != 0; }

// The operator window's size in points: configure sets the minimum and the default, and the current
// size starts at the default; resize never goes below the minimum.
void LCControlConfigure(int minWidth, int minHeight, int defaultWidth, int defaultHeight)
{
    minimumWidth = minWidth; minimumHeight = minHeight;
    currentWidth = defaultWidth; currentHeight = defaultHeight;
}

void LCControlSize(int *width, int *height, int *minWidth, int *minHeight)
{
    *width = currentWidth; *height = currentHeight; *minWidth = minimumWidth; *minHeight = minimumHeight;
}

void LCControlResize(int width, int height)
{
    currentWidth = width < minimumWidth ? minimumWidth : width;
    currentHeight = height < minimumHeight ? minimumHeight : height;
}
