/* Stand-in for the rtl-sdr library (librtlsdr), which drives the RTL-SDR USB dongle: a device that
 * this machine does not have. Built to librtlsdr.so, the name .NET on Linux loads for "rtlsdr".
 * It holds only the functions SdrReceiver calls. The stand-in dongle hears one I/Q recording: the
 * file named by RTLSDR_IQ (unsigned 8-bit interleaved I and Q), recorded at the centre frequency
 * RTLSDR_IQ_HZ. Tuned anywhere else it hears silence. With no readable recording, no dongle is
 * plugged in. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef void (*rtlsdr_read_async_cb_t)(unsigned char *buf, uint32_t len, void *ctx);

typedef struct rtlsdr_dev {
    unsigned char *iq;
    long iq_len, pos;
    uint32_t iq_hz, rate, freq;
    int ppm, manual_gain, gain, agc, direct;
    volatile int cancel;
} rtlsdr_dev_t;

/* A tuner's gain steps, in tenths of dB. */
static const int gains[] = { 0, 30, 60, 90, 120, 150, 180, 210, 240, 270, 300, 330, 360, 390, 420, 450, 480 };

static unsigned char *load_recording(long *len)
{
    const char *path = getenv("RTLSDR_IQ");
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    *len = ftell(f) & ~1L;
    fseek(f, 0, SEEK_SET);
    unsigned char *data = *len > 0 ? malloc(*len) : NULL;
    if (data && fread(data, 1, *len, f) != (size_t)*len) { free(data); data = NULL; }
    fclose(f);
    return data;
}

uint32_t rtlsdr_get_device_count(void)
{
    long len;
    unsigned char *data = load_recording(&len);
    free(data);
    return data ? 1 : 0;
}

int rtlsdr_open(rtlsdr_dev_t **dev, uint32_t index)
{
    long len;
    unsigned char *data = index == 0 ? load_recording(&len) : NULL;
    if (!data) return -1;
    const char *hz = getenv("RTLSDR_IQ_HZ");
    rtlsdr_dev_t *d = calloc(1, sizeof *d);
    d->iq = data; d->iq_len = len;
    d->iq_hz = hz ? (uint32_t)strtoul(hz, NULL, 10) : 0;
    d->rate = 2048000;
    *dev = d;
    return 0;
}

int rtlsdr_close(rtlsdr_dev_t *dev)
{
    free(dev->iq);
    free(dev);
    return 0;
}

int rtlsdr_set_sample_rate(rtlsdr_dev_t *dev, uint32_t rate) { dev->rate = rate; return 0; }
int rtlsdr_set_center_freq(rtlsdr_dev_t *dev, uint32_t freq) { dev->freq = freq; return 0; }
int rtlsdr_set_freq_correction(rtlsdr_dev_t *dev, int ppm) { dev->ppm = ppm; return 0; }
int rtlsdr_set_tuner_gain_mode(rtlsdr_dev_t *dev, int manual) { dev->manual_gain = manual; return 0; }
int rtlsdr_set_tuner_gain(rtlsdr_dev_t *dev, int gain) { dev->gain = gain; return 0; }
int rtlsdr_set_agc_mode(rtlsdr_dev_t *dev, int on) { dev->agc = on; return 0; }
int rtlsdr_set_direct_sampling(rtlsdr_dev_t *dev, int on) { dev->direct = on; return 0; }
int rtlsdr_reset_buffer(rtlsdr_dev_t *dev) { (void)dev; return 0; }

int rtlsdr_get_tuner_gains(rtlsdr_dev_t *dev, int *out)
{
    (void)dev;
    int n = sizeof gains / sizeof gains[0];
    if (out) memcpy(out, gains, sizeof gains);
    return n;
}

static double now_seconds(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

/* Hands the recording on in blocks of buf_len bytes, looping at its end and paced at the sample
 * rate, until rtlsdr_cancel_async. */
int rtlsdr_read_async(rtlsdr_dev_t *dev, rtlsdr_read_async_cb_t cb, void *ctx, uint32_t buf_num, uint32_t buf_len)
{
    (void)buf_num;
    unsigned char *buf = malloc(buf_len);
    double start = now_seconds(), sent = 0;
    while (!dev->cancel) {
        if (dev->freq == dev->iq_hz) {
            for (uint32_t i = 0; i < buf_len; i++) {
                buf[i] = dev->iq[dev->pos];
                if (++dev->pos == dev->iq_len) dev->pos = 0;
            }
        } else memset(buf, 128, buf_len);
        cb(buf, buf_len, ctx);
        sent += buf_len / 2;
        double wait = start + sent / dev->rate - now_seconds();
        if (wait > 0) {
            struct timespec t = { (time_t)wait, (long)((wait - (time_t)wait) * 1e9) };
            nanosleep(&t, NULL);
        }
    }
    dev->cancel = 0;
    free(buf);
    return 0;
}

int rtlsdr_cancel_async(rtlsdr_dev_t *dev) { dev->cancel = 1; return 0; }
