using System;
using System.Drawing;
using System.Windows.Forms;

namespace LunarLauncher;

public sealed class NotesPanel : ScrollableControl
{
    public NotesPanel()
    {
        AutoScroll = true;
        DoubleBuffered = true;
        TabStop = true;
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        LayoutText();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        LayoutText();
    }

    private void LayoutText()
    {
        // 44 pixels are reserved: a 16 pixel left margin plus room on the right. Max(1, ...) keeps
        // the width positive on a very narrow control.
        var measured = TextRenderer.MeasureText(Text, Font, new Size(Math.Max(1, ClientSize.Width - 44), int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
        // Width 0 disables horizontal scrolling; 32 adds top and bottom margins.
        AutoScrollMinSize = new Size(0, measured.Height + 32);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(16, 16 + AutoScrollPosition.Y, Math.Max(1, ClientSize.Width - 44), Math.Max(ClientSize.Height, AutoScrollMinSize.Height)), ForeColor, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Taking focus on click lets the mouse wheel and keys scroll the panel.
        Focus();
        base.OnMouseDown(e);
    }
}
