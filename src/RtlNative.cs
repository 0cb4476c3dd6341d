/*
 * Declares the option enums for cabinet, demodulation and receiver model, and binds the native
 * rtlsdr library's C functions with the cdecl convention so the receiver can open a dongle, tune
 * it and stream samples.
 */
using System.Runtime.InteropServices;

namespace ValveRadioSdr;

public enum CabinetMaterial { Wood, Bakelite, Leather }
public enum Demod { AM, FM }
public enum RtlModel { V3Direct, V4, Generic }

internal static class RtlNative
{
    /// <summary>
    /// On Windows the loader resolves this name to rtlsdr.dll; every import below shares it.
    /// </summary>
    const string Dll = "rtlsdr";
    const CallingConvention CC = CallingConvention.Cdecl;

    [DllImport(Dll, CallingConvention = CC)] public static extern uint rtlsdr_get_device_count();
    [DllImport(Dll, CallingConvention = CC)] public static extern int rtlsdr_open(out IntPtr dev, uint index);
    [DllImport(Dll, CallingConvention = CC)] public static extern int rtlsdr_close(IntPtr dev);
    [DllImport(Dll, CallingConvention = CC)] public static extern int rtlsdr_set_sample_rate(IntPtr dev, uint rate);
    [DllImport(Dll, CallingConvention = CC)] public static extern int rtlsdr_set_center_freq(IntPtr dev, uint freq);
    [DllImport(Dll, CallingConvention = CC)] public static extern int rtlsdr_set_freq_correction(IntPtr dev, int ppm);
    [DllImport(Dll, CallingConvention = CC)] public static extern int rtlsdr_set_tuner_gain_mode(IntPtr dev, int manual);
    /// <summary>
    /// The gain is in tenths of a dB, so 29.7 dB is passed as 297.
    /// </summary>
    [DllImport(Dll, CallingConvention = CC)] public static extern int rtlsdr_set_tuner_gain(IntPtr dev, int gainTenthsDb);
    /// <summary>
    /// Called with a null array it returns only the number of gains, which the caller uses to size
    /// the array for a second call.
    /// </summary>
    [DllImport(Dll, CallingConvention = CC)] public static extern int rtlsdr_get_tuner_gains(IntPtr dev, [Out] int[] gains);
    [DllImport(Dll, CallingConvention = CC)] public static extern int rtlsdr_set_agc_mode(IntPtr dev, int on);
    [DllImport(Dll, CallingConvention = CC)] public static extern int rtlsdr_set_direct_sampling(IntPtr dev, int on);
    [DllImport(Dll, CallingConvention = CC)] public static extern int rtlsdr_reset_buffer(IntPtr dev);
    /// <summary>
    /// Blocks the calling thread and calls cb for each filled buffer until rtlsdr_cancel_async is
    /// called or the stream fails.
    /// </summary>
    [DllImport(Dll, CallingConvention = CC)] public static extern int rtlsdr_read_async(IntPtr dev, ReadAsyncCb cb, IntPtr ctx, uint bufNum, uint bufLen);
    [DllImport(Dll, CallingConvention = CC)] public static extern int rtlsdr_cancel_async(IntPtr dev);
    [DllImport(Dll, CallingConvention = CC)] public static extern int rtlsdr_read_sync(IntPtr dev, byte[] buf, int len, out int nRead);

    /// <summary>
    /// Native code keeps only a pointer to this delegate, so the managed instance must stay
    /// referenced while a read runs.
    /// </summary>
    [UnmanagedFunctionPointer(CC)] public delegate void ReadAsyncCb(IntPtr buf, uint len, IntPtr ctx);
}
