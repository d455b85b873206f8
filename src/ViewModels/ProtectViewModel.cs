using SSPCTester.Logic.Models;

namespace SSPCTester.UI.ViewModels;

/// <summary>保护测试结果面板。</summary>
public sealed class ProtectViewModel() : ResultsViewModel<ProtectResult>(p => p.ProtectResults);
