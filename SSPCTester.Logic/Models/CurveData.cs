namespace SSPCTester.Logic.Models;

/// <summary>一条标定后的波形：第 i 个样本的时间 = StartMs + i × 1000 / SampleRateHz。</summary>
public sealed class CurveData
{
    public double SampleRateHz { get; set; }
    /// <summary>起始时间（负值为触发前部分）。</summary>
    public double StartMs { get; set; }
    public double[] Values { get; set; } = [];
}
