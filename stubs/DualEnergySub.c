/* Stand-in for the maker's native dual-energy subtraction, built as both ECOM_DualEnergySub.dll and
   ECOM_DualEnergySub64.dll: a plain weighted log subtraction, not the maker's algorithm. */
#include <math.h>
#include <stdlib.h>

#define WEIGHT 0.5

/* Scales v linearly to 12 bits into out; win gets its window width (four standard deviations, at
   least 1) and level (the mean). */
static void Scale(const double *v, int n, unsigned short *out, int *win)
{
    double lo = v[0], hi = v[0], sum = 0, dev = 0;
    int i;
    for (i = 1; i < n; i++)
    {
        if (v[i] < lo) lo = v[i];
        if (v[i] > hi) hi = v[i];
    }
    for (i = 0; i < n; i++)
    {
        out[i] = hi > lo ? (unsigned short)((v[i] - lo) * 4095.0 / (hi - lo) + 0.5) : 0;
        sum += out[i];
    }
    double mean = sum / n;
    for (i = 0; i < n; i++)
        dev += (out[i] - mean) * (out[i] - mean);
    dev = 4 * sqrt(dev / n);
    win[0] = dev < 1 ? 1 : (int)dev;
    win[1] = (int)mean;
}

/* pIn: 0/2 ten ints of the high/low image (2 width, 3 height, 4 bits), 1/3 their 16-bit pixels.
   pOut: 1 bone pixels, 3 soft pixels, 5 bone width, bone level, soft width, soft level. */
int DualEnergySubProcess(void **pIn, float *pMicro, int nMicro, void **pOut, int nOut)
{
    const int *high = pIn[0], *low = pIn[2];
    const unsigned short *h = pIn[1], *l = pIn[3];
    int n = high[2] * high[3], i;
    double *bone, *soft;
    if (high[2] != low[2] || high[3] != low[3])
        return 1;
    bone = malloc(2 * n * sizeof(double));
    soft = bone + n;
    for (i = 0; i < n; i++)
    {
        soft[i] = log1p(h[i]) - WEIGHT * log1p(l[i]); /* cancels bone */
        bone[i] = log1p(l[i]) - WEIGHT * log1p(h[i]);
    }
    pOut[1] = malloc(n * sizeof(unsigned short));
    pOut[3] = malloc(n * sizeof(unsigned short));
    pOut[5] = malloc(4 * sizeof(int));
    Scale(bone, n, pOut[1], pOut[5]);
    Scale(soft, n, pOut[3], (int *)pOut[5] + 2);
    free(bone);
    return 0;
}

/* Flag 0 frees the bone pixels, flag 1 the soft pixels and the window values. */
int DualEnergySubReleaseALLMem(void **pIn, void **pOut, int OutFlag)
{
    if (OutFlag == 0)
    {
        free(pOut[1]);
        pOut[1] = NULL;
    }
    else if (OutFlag == 1)
    {
        free(pOut[3]);
        free(pOut[5]);
        pOut[3] = pOut[5] = NULL;
    }
    return 0;
}
