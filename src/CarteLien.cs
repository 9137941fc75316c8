using System.Drawing.Drawing2D;

namespace SelroVel;

/// Le lien à partager, dans une carte aux coins arrondis ; un clic le copie.
internal sealed class CarteLien : Control
{
    public CarteLien()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Cursor = Cursors.Hand;
        ForeColor = Color.White;
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        using var fond = new SolidBrush(Color.FromArgb(24, 36, 70));
        using var bord = new Pen(Charte.Bleu, 1.5F);
        using GraphicsPath carte = Barre.Arrondi(new Rectangle(1, 1, Width - 3, Height - 3), 10);
        g.FillPath(fond, carte);
        g.DrawPath(bord, carte);
        TextRenderer.DrawText(g, Text, Font, ClientRectangle, ForeColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}
