/*
 * Times several CPU and GPU workloads, all sized by the same input field, and writes each elapsed
 * wall-clock time in whole milliseconds to one of three text labels. Every method parses the field
 * into an element count, builds a float array of that length, does its work, then subtracts a
 * DateTime.UtcNow taken at its start. The GPU methods upload indices into one compute buffer, bind
 * it and a second buffer to a kernel, dispatch it, read the second buffer back and release both.
 * The CPU methods loop over the array on one thread or with Parallel.For, and no state is kept
 * between calls.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Profiling;
using TMPro;

public class ComputeBenchmark : MonoBehaviour
{
    /// <summary>
    /// Holds the kernels looked up by name; it must be assigned before any GPU method runs, because
    /// FindKernel is called on it directly.
    /// </summary>
    public ComputeShader computeShader;
    /// <summary>
    /// Element count for every test, read fresh on each call.
    /// </summary>
    public TMP_InputField NumIter;
    public TextMeshProUGUI TimerGPU;
    public TextMeshProUGUI TimerCPU;
    public TextMeshProUGUI TimerMultiCPU;

    public void TestGPU()
    {
        // Wall-clock start, so the span covers array setup, upload, dispatch and readback, not
        // just kernel time.
        var dt = DateTime.UtcNow;

        // int.Parse throws FormatException on text that is not an integer, and a negative value
        // makes the array allocation throw OverflowException.
        var sampleArray = new float[int.Parse(NumIter.text.Trim())];
        // Index 0 keeps its default of 0, and elements 1 to n-1 hold their own index.
        for (var i = 1; i < sampleArray.Length; i++)
            sampleArray[i] = i;

        // The stride is 4 bytes per float; buffer1 carries the uploaded data and buffer2 is the
        // one read back below.
        ComputeBuffer buffer1 = new ComputeBuffer(sampleArray.Length, sizeof(float));
        buffer1.SetData(sampleArray);
        ComputeBuffer buffer2 = new ComputeBuffer(sampleArray.Length, sizeof(float));

        var kernel = computeShader.FindKernel("CSMain");

        computeShader.SetBuffer(kernel, "buffer1", buffer1);
        computeShader.SetBuffer(kernel, "buffer2", buffer2);

        // Rounds up so a partial tail still gets a group: 100000 elements gives 100000/20480 ≈
        // 4.88, so 5 groups along x.
        var sz = Mathf.CeilToInt((sampleArray.Length / 20480f));
        computeShader.Dispatch(kernel, sz /*number of workgroups*/, 1, 1);

        var result = new float[sampleArray.Length];
        // GetData waits for the dispatched work to finish before copying, so the timer below
        // includes GPU execution.
        buffer2.GetData(result);

        // never forget to release:
        buffer1.Release();
        buffer2.Release();

        var diff = DateTime.UtcNow - dt;
        // Truncates to whole milliseconds, so a sub-millisecond run shows 0.
        TimerGPU.text = ((int)diff.TotalMilliseconds).ToString();
    }

    /// <summary>
    /// Single-threaded short test: each element from index 1 up is copied into a local and
    /// multiplied 81 times (j runs from 1 to 81).
    /// </summary>
    public void RunCpuLoop()
    {
        var dt = DateTime.UtcNow;

        var sampleArray = new float[int.Parse(NumIter.text.Trim())];

        for (var i = 1; i < sampleArray.Length; i++)
        {
            var val = sampleArray[i];
            {
                for (var j = 1; j < 82; j++)
                {
                    val *= 6143f;
                }
            }
        }

        var diff = DateTime.UtcNow - dt;
        TimerCPU.text = ((int)diff.TotalMilliseconds).ToString();
    }

    /// <summary>
    /// Spreads indices 1 to n-1 across worker threads; Parallel.For returns only after every index
    /// is done, so the time covers the whole batch, and with n of 1 or less the range is empty and
    /// only setup is timed.
    /// </summary>
    public void TestMultiCPU()
    {
        var dt = DateTime.UtcNow;

        var sampleArray = new float[int.Parse(NumIter.text.Trim())];

        // Caps concurrency at the logical processor count reported by the runtime.
        var ParallOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = Environment.ProcessorCount
        };

        Parallel.For(1, sampleArray.Length, ParallOptions, i =>
        {
            var val = sampleArray[i];
            {
                // This is 404,799,999 multiplications per element, so even a few elements take
                // long and the calling thread blocks until all finish.
                for (var j = 1; j < 404800000; j++)
                {
                    val *= 1.0001f;
                }
            }
        });

        var diff = DateTime.UtcNow - dt;
        TimerMultiCPU.text = ((int)diff.TotalMilliseconds).ToString();
    }

    /// <summary>
    /// Same workload, options and output label as TestMultiCPU.
    /// </summary>
    public void RunParallelCpu()
    {
        var dt = DateTime.UtcNow;

        var sampleArray = new float[int.Parse(NumIter.text.Trim())];

        var ParallOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = Environment.ProcessorCount
        };

        Parallel.For(1, sampleArray.Length, ParallOptions, i =>
        {
            var val = sampleArray[i];
            {
                for (var j = 1; j < 404800000; j++)
                {
                    val *= 1.0001f;
                }
            }
        });

        var diff = DateTime.UtcNow - dt;
        TimerMultiCPU.text = ((int)diff.TotalMilliseconds).ToString();
    }

    /// <summary>
    /// Same workload, options and output label as TestMultiCPU.
    /// </summary>
    public void RunParallelCpuSecond()
    {
        var dt = DateTime.UtcNow;

        var sampleArray = new float[int.Parse(NumIter.text.Trim())];

        var ParallOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = Environment.ProcessorCount
        };

        Parallel.For(1, sampleArray.Length, ParallOptions, i =>
        {
            var val = sampleArray[i];
            {
                for (var j = 1; j < 404800000; j++)
                {
                    val *= 1.0001f;
                }
            }
        });

        var diff = DateTime.UtcNow - dt;
        TimerMultiCPU.text = ((int)diff.TotalMilliseconds).ToString();
    }

    /// <summary>
    /// Sequential form of the parallel tests, with the same 404,799,999-step loop per element run
    /// one element after another and written to TimerCPU rather than TimerMultiCPU.
    /// </summary>
    public void RunCpuLoopLong()
    {
        var dt = DateTime.UtcNow;

        var sampleArray = new float[int.Parse(NumIter.text.Trim())];

        for (var i = 1; i < sampleArray.Length; i++)
        {
            var val = sampleArray[i];
            for (var j = 1; j < 404800000; j++)
            {
                val *= 1.0001f;
            }
        }

        var diff = DateTime.UtcNow - dt;
        TimerCPU.text = ((int)diff.TotalMilliseconds).ToString();
    }

    /// <summary>
    /// Runs 72 multiplications per element; the int literal -937 is converted to float for each
    /// multiply.
    /// </summary>
    public void RunCpuLoopShort()
    {
        var dt = DateTime.UtcNow;

        var sampleArray = new float[int.Parse(NumIter.text.Trim())];

        for (var i = 1; i < sampleArray.Length; i++)
        {
            var val = sampleArray[i];
            for (var j = 1; j < 73; j++)
            {
                val *= -937;
            }
        }

        var diff = DateTime.UtcNow - dt;
        TimerCPU.text = ((int)diff.TotalMilliseconds).ToString();
    }

    /// <summary>
    /// Follows the same upload, dispatch and readback sequence as TestGPU, but the kernel name and
    /// both binding names come from Localization.StringTable calls, and groups are ceil(n/1915),
    /// e.g. 100000 gives 53.
    /// </summary>
    public void RunGpuCompute()
    {
        var dt = DateTime.UtcNow;

        var sampleArray = new float[int.Parse(NumIter.text.Trim())];
        for (var i = 1; i < sampleArray.Length; i++)
            sampleArray[i] = i;

        ComputeBuffer buffer1 = new ComputeBuffer(sampleArray.Length, sizeof(float));
        buffer1.SetData(sampleArray);
        ComputeBuffer buffer2 = new ComputeBuffer(sampleArray.Length, sizeof(float));

        var kernel = computeShader.FindKernel(Localization.StringTable.bmv());

        computeShader.SetBuffer(kernel, Localization.StringTable.bmw(), buffer1);
        computeShader.SetBuffer(kernel, Localization.StringTable.bmx(), buffer2);

        var sz = Mathf.CeilToInt((sampleArray.Length / 1915f));
        computeShader.Dispatch(kernel, sz /*number of workgroups*/, 1, 1);

        var result = new float[sampleArray.Length];
        buffer2.GetData(result);

        // never forget to release:
        buffer1.Release();
        buffer2.Release();

        var diff = DateTime.UtcNow - dt;
        TimerGPU.text = ((int)diff.TotalMilliseconds).ToString();
    }

    /// <summary>
    /// Runs kernel TestPow with groups of ceil(n/8201), e.g. 100000 elements gives 12.19, so 13
    /// groups.
    /// </summary>
    public void RunGpuComputeSecond()
    {
        var dt = DateTime.UtcNow;

        var sampleArray = new float[int.Parse(NumIter.text.Trim())];
        for (var i = 1; i < sampleArray.Length; i++)
            sampleArray[i] = i;

        ComputeBuffer buffer1 = new ComputeBuffer(sampleArray.Length, sizeof(float));
        buffer1.SetData(sampleArray);
        ComputeBuffer buffer2 = new ComputeBuffer(sampleArray.Length, sizeof(float));

        var kernel = computeShader.FindKernel("TestPow");

        computeShader.SetBuffer(kernel, "buffer1", buffer1);
        computeShader.SetBuffer(kernel, "buffer2", buffer2);

        var sz = Mathf.CeilToInt((sampleArray.Length / 8201f));
        computeShader.Dispatch(kernel, sz /*number of workgroups*/, 1, 1);

        var result = new float[sampleArray.Length];
        buffer2.GetData(result);

        // never forget to release:
        buffer1.Release();
        buffer2.Release();

        var diff = DateTime.UtcNow - dt;
        TimerGPU.text = ((int)diff.TotalMilliseconds).ToString();
    }

    /// <summary>
    /// Runs kernel TestPowKbody with groups of ceil(n/6443), e.g. 100000 elements gives 15.52, so
    /// 16 groups.
    /// </summary>
    public void RunGpuComputeThird()
    {
        var dt = DateTime.UtcNow;

        var sampleArray = new float[int.Parse(NumIter.text.Trim())];
        for (var i = 1; i < sampleArray.Length; i++)
            sampleArray[i] = i;

        ComputeBuffer buffer1 = new ComputeBuffer(sampleArray.Length, sizeof(float));
        buffer1.SetData(sampleArray);
        ComputeBuffer buffer2 = new ComputeBuffer(sampleArray.Length, sizeof(float));

        var kernel = computeShader.FindKernel("TestPowKbody");

        computeShader.SetBuffer(kernel, "buffer1", buffer1);
        computeShader.SetBuffer(kernel, "buffer2", buffer2);

        var sz = Mathf.CeilToInt((sampleArray.Length / 6443f));
        computeShader.Dispatch(kernel, sz /*number of workgroups*/, 1, 1);

        var result = new float[sampleArray.Length];
        buffer2.GetData(result);

        // never forget to release:
        buffer1.Release();
        buffer2.Release();

        var diff = DateTime.UtcNow - dt;
        TimerGPU.text = ((int)diff.TotalMilliseconds).ToString();
    }

    /// <summary>
    /// Runs kernel TestPowKbody1 with groups of ceil(n/9382), e.g. 100000 elements gives 10.66, so
    /// 11 groups.
    /// </summary>
    public void RunGpuComputeFourth()
    {
        var dt = DateTime.UtcNow;

        var sampleArray = new float[int.Parse(NumIter.text.Trim())];
        for (var i = 1; i < sampleArray.Length; i++)
            sampleArray[i] = i;

        ComputeBuffer buffer1 = new ComputeBuffer(sampleArray.Length, sizeof(float));
        buffer1.SetData(sampleArray);
        ComputeBuffer buffer2 = new ComputeBuffer(sampleArray.Length, sizeof(float));

        var kernel = computeShader.FindKernel("TestPowKbody1");

        computeShader.SetBuffer(kernel, "buffer1", buffer1);
        computeShader.SetBuffer(kernel, "buffer2", buffer2);

        var sz = Mathf.CeilToInt((sampleArray.Length / 9382f));
        computeShader.Dispatch(kernel, sz /*number of workgroups*/, 1, 1);

        var result = new float[sampleArray.Length];
        buffer2.GetData(result);

        // never forget to release:
        buffer1.Release();
        buffer2.Release();

        var diff = DateTime.UtcNow - dt;
        TimerGPU.text = ((int)diff.TotalMilliseconds).ToString();
    }
}
