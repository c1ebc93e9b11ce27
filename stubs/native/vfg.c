/*
 * Stand-in for the native part (ValheimFrameGen.Native for Direct3D 11, ValheimFrameGen.Vulkan for
 * Vulkan; both are built from this file). It drives no GPU: it keeps what the plug-in tells it and
 * answers from that, as a machine where AMD FSR runs and NVIDIA DLSS has no NVIDIA GPU to run on.
 * Render events: 1 inputs, 2 HUD-less colour, 3 upscale (its struct starts with the frame number),
 * 4 the frame number as the data pointer.
 */
#include <stdint.h>
#include <string.h>
#include <time.h>

#define ABI 2
#define NONE 0
#define DLSS 1
#define FSR 2

static int tech_up, tech_fg, frames_now, frames_setting, reflex, frame_limit, refresh_hz;
static int upscaled, hudless_frame = -1;
static uint32_t frame, render_frame, markers[4];
static long long presents, shown;
static double begun_ms, latency_ms = -1;
static float constants[86];

static double now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000.0 + t.tv_nsec / 1e6;
}

/* the technology in use for a setting: Auto, NVIDIA DLSS, AMD FSR, AMD FSR (async) */
static int in_use(int setting) { return setting == DLSS ? NONE : FSR; }

int VFG_Abi(void) { return ABI; }
int VFG_Ready(void) { return 1; }
void VFG_SetTechnology(int upscaling, int frame_gen) { tech_up = upscaling; tech_fg = frame_gen; }
void VFG_InUse(int *upscaling, int *frame_gen) { *upscaling = in_use(tech_up); *frame_gen = in_use(tech_fg); }
void VFG_SetFrameGen(int frames) { frames_now = frames; }
void VFG_SetFrameGenSetting(int frames) { frames_setting = frames; }

int VFG_FrameGenProblem(char *buf, int len)
{
    if (len > 0) buf[0] = 0;
    if (frames_setting == 0 || in_use(tech_fg) != NONE) return 0;
    strncpy(buf, "no NVIDIA GPU", len - 1);
    return 1;
}

void VFG_SetReflex(int mode) { reflex = mode; }
void VFG_SetFrameLimit(int automatic) { frame_limit = automatic; }
void VFG_SetRefreshRate(int hz) { refresh_hz = hz; }
int VFG_SmoothMotion(void) { return 0; }

void VFG_FrameBegin(uint32_t f)
{
    frame = f;
    begun_ms = now_ms();
}

/* render submit end closes the frame: it is presented, with the frames generated for it */
void VFG_Marker(int marker, uint32_t f)
{
    if (marker < 1 || marker > 3) return;
    markers[marker]++;
    if (marker != 3 || f != frame) return;
    int generated = hudless_frame == (int)f ? frames_now : 0;
    presents += 1 + generated;
    shown += 1 + generated;
    latency_ms = reflex > 0 ? now_ms() - begun_ms : -1;
}

int VFG_SetConstants(uint32_t f, const float *d, int n)
{
    if (n != 86) return -1;
    if (f != frame) return -2;
    memcpy(constants, d, sizeof constants);
    return 0;
}

static void on_event(int id, void *data)
{
    switch (id)
    {
    case 2: hudless_frame = (int)frame; break;
    case 3: if (in_use(tech_up) != NONE) upscaled = *(int32_t *)data; break;
    case 4: render_frame = (uint32_t)(uintptr_t)data; break;
    }
}

void *VFG_GetRenderEventFunc(void) { return (void *)on_event; }
int VFG_Upscaled(void) { return in_use(tech_up) == NONE ? -1 : upscaled; }

void VFG_Overlay(long long *p, long long *s, float *latency)
{
    *p = presents;
    *s = shown;
    *latency = (float)latency_ms;
}
