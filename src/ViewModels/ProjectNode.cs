/*
 * Tree nodes; Children starts empty and is filled through a collection initializer when a project
 * node is built.
 */
using SSPCTester.Logic.Models;

namespace SSPCTester.UI.ViewModels;

/// <summary>项目树节点种类。</summary>
public enum ProjectNodeKind { Project, Info, Test, Report }

/// <summary>项目树节点：项目本身或其信息/测试/报告页。</summary>
public sealed record ProjectNode(string Title, ProjectNodeKind Kind, Project Project)
{
    public List<ProjectNode> Children { get; } = [];
}
