using SSPCTester.Logic.Models;

namespace SSPCTester.UI.ViewModels;

/// <summary>功率测试结果面板。</summary>
public sealed class PowerTestViewModel() : ResultsViewModel<PowerResult>(p => p.PowerResults);
