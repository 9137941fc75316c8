using QRCoder;

namespace SelroVel;

/// Le lien à partager en QR code, pour l'ouvrir depuis un téléphone.
internal sealed class FenetreQr : Form
{
    public FenetreQr(string lien)
    {
        Text = "SelroVel — QR code";
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(380, 450);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        BackColor = Color.White;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        using var generateur = new QRCodeGenerator();
        using QRCodeData donnees = generateur.CreateQrCode(lien, QRCodeGenerator.ECCLevel.Q);
        using var code = new QRCode(donnees);
        // La PictureBox ne libère pas son image : elle part avec la fenêtre.
        var image = code.GetGraphic(10);
        Disposed += (_, _) => image.Dispose();
        Controls.Add(new PictureBox
        {
            Bounds = new Rectangle(20, 20, 340, 340),
            Image = image,
            SizeMode = PictureBoxSizeMode.Zoom,
        });
        Controls.Add(new Label
        {
            Text = "Scannez ce code avec un téléphone pour ouvrir le lien :",
            Bounds = new Rectangle(20, 368, 340, 20), Font = Charte.Police(9F), ForeColor = Charte.Gris,
            TextAlign = ContentAlignment.MiddleCenter,
        });
        Controls.Add(new Label
        {
            Text = lien, Bounds = new Rectangle(20, 390, 340, 48), Font = Charte.Police(9.5F, FontStyle.Bold),
            ForeColor = Charte.Encre, TextAlign = ContentAlignment.TopCenter,
        });
    }
}
