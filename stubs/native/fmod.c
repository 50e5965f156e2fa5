/* Stand-in for FMOD's fmodstudio.dll: not FMOD, and it plays no sound. It has the eight exports the
   plug-in resolves. The game stand-in owns the system and channel blocks (layouts below): it writes
   the mixer rate and whether the channel is paused; this library keeps each channel's DSPs and their
   parameters there, so that they can be printed. */
#include <stdlib.h>
#include <string.h>

#define FMOD_OK 0
#define FMOD_ERR_INVALID_HANDLE 30
#define FMOD_ERR_INVALID_PARAM 31
#define MAX_DSPS 16

typedef struct { int type; int resets; float params[8]; } Dsp;
typedef struct { int paused; int count; Dsp *dsps[MAX_DSPS]; } Channel;
typedef struct { int rate; int speakerMode; } System;

int FMOD5_System_CreateDSPByType(System *system, int type, Dsp **dsp)
{
    if (!system || !dsp) return FMOD_ERR_INVALID_PARAM;
    *dsp = calloc(1, sizeof(Dsp));
    (*dsp)->type = type;
    return FMOD_OK;
}

int FMOD5_DSP_SetParameterFloat(Dsp *dsp, int index, float value)
{
    if (!dsp) return FMOD_ERR_INVALID_HANDLE;
    if (index < 0 || index >= 8) return FMOD_ERR_INVALID_PARAM;
    dsp->params[index] = value;
    return FMOD_OK;
}

/* index: 0 or more is a position from the head; -1 (head) puts it first; -2 and -3 (tail) last. */
int FMOD5_Channel_AddDSP(Channel *channel, int index, Dsp *dsp)
{
    if (!channel || !dsp) return FMOD_ERR_INVALID_HANDLE;
    if (channel->count >= MAX_DSPS) return FMOD_ERR_INVALID_PARAM;
    int at = index == -1 ? 0 : index < 0 || index > channel->count ? channel->count : index;
    memmove(&channel->dsps[at + 1], &channel->dsps[at], (size_t)(channel->count - at) * sizeof(Dsp *));
    channel->dsps[at] = dsp;
    channel->count++;
    return FMOD_OK;
}

int FMOD5_Channel_RemoveDSP(Channel *channel, Dsp *dsp)
{
    if (!channel || !dsp) return FMOD_ERR_INVALID_HANDLE;
    for (int i = 0; i < channel->count; i++)
        if (channel->dsps[i] == dsp) {
            memmove(&channel->dsps[i], &channel->dsps[i + 1], (size_t)(channel->count - i - 1) * sizeof(Dsp *));
            channel->count--;
            return FMOD_OK;
        }
    return FMOD_ERR_INVALID_PARAM;
}

int FMOD5_DSP_Release(Dsp *dsp)
{
    if (!dsp) return FMOD_ERR_INVALID_HANDLE;
    free(dsp);
    return FMOD_OK;
}

int FMOD5_DSP_Reset(Dsp *dsp)
{
    if (!dsp) return FMOD_ERR_INVALID_HANDLE;
    dsp->resets++;
    return FMOD_OK;
}

int FMOD5_Channel_GetPaused(Channel *channel, int *paused)
{
    if (!channel || !paused) return FMOD_ERR_INVALID_HANDLE;
    *paused = channel->paused;
    return FMOD_OK;
}

int FMOD5_System_GetSoftwareFormat(System *system, int *rate, int *speakerMode, int *rawChannels)
{
    if (!system) return FMOD_ERR_INVALID_HANDLE;
    if (rate) *rate = system->rate;
    if (speakerMode) *speakerMode = system->speakerMode;
    if (rawChannels) *rawChannels = 0;
    return FMOD_OK;
}
