using SSPCTester.Logic.Models;

namespace SSPCTester.UI.ViewModels;

/// <summary>基本测试结果面板。</summary>
public sealed class BasicTestViewModel() : ResultsViewModel<BasicResult>(p => p.BasicResults);
