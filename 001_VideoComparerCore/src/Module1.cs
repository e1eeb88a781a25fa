using System;
using System.IO;
using System.Runtime.InteropServices;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;

/// <summary>
/// The project's native module: native memory, the program block, the debugger check, the frame
/// release and the phase correlation.
/// </summary>
internal static unsafe class Module1
{
    /// <summary>
    /// Static slot holding the GCHandle of the running VcProcess.
    /// </summary>
    public static void* ProcessHandle;

    private const int ProgramSignature = 216;

    public static void* Allocate(ulong size)
    {
        return Marshal.AllocHGlobal((IntPtr)(long)size).ToPointer();
    }

    public static void Free(void* p)
    {
        if (p != null)
        {
            Marshal.FreeHGlobal((IntPtr)p);
        }
    }

    public static NativeHandle2* CreateHandle(NativeHandle2* p)
    {
        *p = default(NativeHandle2);
        p->Signature = ProgramSignature;
        return p;
    }

    public static NativeHandle* CreateHandle(NativeHandle* p)
    {
        *p = default(NativeHandle);
        p->Signature = ProgramSignature;
        return p;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public static bool IsValidHandle(NativeHandle2* p)
    {
        return p != null && p->Signature == ProgramSignature;
    }

    /// <summary>
    /// FFmpeg 5 needs no global set-up; its log is quieted, the readers report their errors.
    /// </summary>
    public static void Initialize()
    {
        NativeMethods.SetLogLevel(-8);
    }

    /// <summary>
    /// The pid of a native tracer (TracerPid of /proc/self/status), 0 when none.
    /// </summary>
    public static int o()
    {
        try
        {
            if (File.Exists("/proc/self/status"))
            {
                foreach (string line in File.ReadAllLines("/proc/self/status"))
                {
                    if (line.StartsWith("TracerPid:"))
                    {
                        return int.Parse(line.Substring(10).Trim());
                    }
                }
            }
        }
        catch (Exception)
        {
        }
        return 0;
    }

    /// <summary>
    /// Frees the picture buffer of a frame.
    /// </summary>
    public static void FreePicture(HeaderBlock* header)
    {
        NativeMethods.FreeP(&header->Data[0]);
    }

    /// <summary>
    /// Frees the frame itself.
    /// </summary>
    public static void FreeFrame(NativeFrame* frame)
    {
        NativeMethods.FrameFree(&frame);
    }

    /// <summary>
    /// Phase correlation of two size x size images into i1_i2, the peak at the shift of img2
    /// against img1; work holds the normalized cross-power spectrum (2 * size * size floats).
    /// </summary>
    public static void PhaseCorrelation(float* work, int size, float* img1, float* img2, float* i1_i2)
    {
        int count = size * size;
        Complex32[] f1 = new Complex32[count];
        Complex32[] f2 = new Complex32[count];
        for (int i = 0; i < count; i++)
        {
            f1[i] = new Complex32(img1[i], 0f);
            f2[i] = new Complex32(img2[i], 0f);
        }
        Transform2D(f1, size, false);
        Transform2D(f2, size, false);
        for (int i = 0; i < count; i++)
        {
            Complex32 cross = f1[i].Conjugate() * f2[i];
            float magnitude = cross.Magnitude;
            f1[i] = (magnitude > 1e-12f) ? cross / magnitude : Complex32.Zero;
            work[2 * i] = f1[i].Real;
            work[2 * i + 1] = f1[i].Imaginary;
        }
        Transform2D(f1, size, true);
        for (int i = 0; i < count; i++)
        {
            i1_i2[i] = f1[i].Real / count;
        }
    }

    /// <summary>
    /// 2-D FFT of a size x size image, rows then columns, unscaled both ways.
    /// </summary>
    private static void Transform2D(Complex32[] data, int size, bool inverse)
    {
        Complex32[] line = new Complex32[size];
        for (int pass = 0; pass < 2; pass++)
        {
            for (int n = 0; n < size; n++)
            {
                for (int k = 0; k < size; k++)
                {
                    line[k] = (pass == 0) ? data[n * size + k] : data[k * size + n];
                }
                if (inverse)
                {
                    Fourier.Inverse(line, FourierOptions.NoScaling);
                }
                else
                {
                    Fourier.Forward(line, FourierOptions.NoScaling);
                }
                for (int k = 0; k < size; k++)
                {
                    if (pass == 0)
                    {
                        data[n * size + k] = line[k];
                    }
                    else
                    {
                        data[k * size + n] = line[k];
                    }
                }
            }
        }
    }
}
