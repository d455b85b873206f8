/*
 * Groups the four test-page view models. The current project goes to all four pages, but an
 * attached session goes only to the curve page.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SSPCTester.Devices.Config;
using SSPCTester.Devices.Interfaces;
using SSPCTester.Logic.Models;
using SSPCTester.Logic.Testing;
using SSPCTester.UI.Services;

namespace SSPCTester.UI.ViewModels;

public partial class TestHostViewModel : ObservableObject
{
    [ObservableProperty] private Project? _project;
    [ObservableProperty] private TestSessionViewModel? _session;

    public BasicTestViewModel Basic { get; }
    public CurveTestViewModel Curve { get; }
    public PowerTestViewModel Power { get; }
    public ProtectViewModel Protect { get; }

    public TestHostViewModel(BasicTestViewModel basic, CurveTestViewModel curve,
        PowerTestViewModel power, ProtectViewModel protect)
    {
        Basic   = basic;
        Curve   = curve;
        Power   = power;
        Protect = protect;
    }

    public void SetProject(Project p)
    {
        // Project is assigned first, so its change notification fires while the child pages still
        // hold the previous project.
        Project = p;
        Basic.SetProject(p);
        Curve.SetProject(p);
        Power.SetProject(p);
        Protect.SetProject(p);
    }

    /// <summary>
    /// The session is stored for binding and handed only to Curve. The basic, power and protection
    /// pages do not receive a session here.
    /// </summary>
    public void AttachSession(TestSessionViewModel s)
    {
        Session = s;
        Curve.AttachSession(s);
    }
}
