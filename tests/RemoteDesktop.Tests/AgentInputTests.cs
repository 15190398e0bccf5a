using System.Drawing;
using RemoteDesktop.Agent.Services;
using RemoteDesktop.Shared.Models;
using static RemoteDesktop.Agent.Services.InputInjectionService;
using static RemoteDesktop.Shared.Protocol.NativeInput;

namespace RemoteDesktop.Tests;

/// <summary>What the agent hands SendInput for a viewer's InputCommand (no Windows needed).</summary>
public class AgentInputTests
{
    // Second monitor (1280x1024) right of a 1920x1080 primary: virtual desktop 3200 wide.
    static readonly Rectangle Second = new(1920, 0, 1280, 1024), Virtual = new(0, 0, 3200, 1080);

    [Fact]
    public void MouseDown_OnSecondMonitor_LandsAtItsPixelOnTheVirtualDesktop()
    {
        var input = Assert.Single(ToInputs(new InputCommand { Type = InputType.MouseDown, Button = MouseButton.Right, X = 639, Y = 511 }, Second, Virtual));
        Assert.Equal(INPUT_MOUSE, input.type);
        // (1920 + 639) / 3199 and 511 / 1079, scaled to 0..65535.
        Assert.Equal((52424, 31037), (input.u.mi.dx, input.u.mi.dy));
        Assert.Equal(MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE | MOUSEEVENTF_VIRTUALDESK | MOUSEEVENTF_RIGHTDOWN, input.u.mi.dwFlags);
    }

    [Theory]
    [InlineData(InputType.KeyDown, 0x25, false, KEYEVENTF_EXTENDEDKEY)]                   // arrow: extended by InputMapping
    [InlineData(InputType.KeyUp, 0x41, false, KEYEVENTF_KEYUP)]
    [InlineData(InputType.KeyUp, 0x0D, true, KEYEVENTF_KEYUP | KEYEVENTF_EXTENDEDKEY)]    // numpad Enter: extended by the viewer
    public void Keys_CarryVirtualKeyAndFlags(InputType type, int vk, bool extended, uint flags)
    {
        var input = Assert.Single(ToInputs(new InputCommand { Type = type, KeyCode = vk, ScanCode = 0x1C, IsExtendedKey = extended }, Second, Virtual));
        Assert.Equal((INPUT_KEYBOARD, (ushort)vk, (ushort)0x1C, flags), (input.type, input.u.ki.wVk, input.u.ki.wScan, input.u.ki.dwFlags));
    }

    [Theory]
    [InlineData(InputType.MouseUp, MouseButton.XButton2, 0, MOUSEEVENTF_XUP, XBUTTON2)]
    [InlineData(InputType.MouseWheel, MouseButton.Left, -240, MOUSEEVENTF_WHEEL, -240)]
    public void XButtonsAndWheel_CarryTheirData(InputType type, MouseButton button, int delta, uint flag, int mouseData)
    {
        var mi = Assert.Single(ToInputs(new InputCommand { Type = type, Button = button, WheelDelta = delta }, Second, Virtual)).u.mi;
        Assert.Equal(flag, mi.dwFlags & (MOUSEEVENTF_XUP | MOUSEEVENTF_WHEEL));
        Assert.Equal(mouseData, mi.mouseData);
    }

    [Fact]
    public void TextInput_IsTypedAsUnicodePresses()
    {
        var inputs = ToInputs(new InputCommand { Type = InputType.TextInput, Text = "hé" }, Second, Virtual);
        Assert.Equal(new[] { ('h', 0u), ('h', KEYEVENTF_KEYUP), ('é', 0u), ('é', KEYEVENTF_KEYUP) },
            inputs.Select(i => ((char)i.u.ki.wScan, i.u.ki.dwFlags & KEYEVENTF_KEYUP)));
        Assert.All(inputs, i => Assert.Equal(KEYEVENTF_UNICODE, i.u.ki.dwFlags & KEYEVENTF_UNICODE));
    }
}
