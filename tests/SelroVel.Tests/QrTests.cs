/*
 * Shows a link as a QR code in its window and decodes the image with ZXing to get the same text
 * back.
 */
namespace SelroVel.Tests;

public class QrTests
{
    [Fact]
    public void LeQrCodeSeLitCommeLeLien()
    {
        const string lien = "https://transfert.draletia-ia.example/s/k7QxP2mWd9Lr4e";
        Banc.Ui(() =>
        {
            using var f = new FenetreQr(lien);
            var image = (Bitmap)f.Controls.OfType<PictureBox>().Single().Image;
            Assert.Equal(lien, new ZXing.BarcodeReader().Decode(image)?.Text);
        });
    }
}
