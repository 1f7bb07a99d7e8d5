/*
 * Shows a QR code for enrolling an authenticator app and checks the first code the user types
 * back. The constructor derives a secret from the device and auth keys. It builds an OTP auth URI
 * from the fixed token settings plus the device id and renders that URI as a 300 by 300 QR image.
 * The OK handler verifies the typed code against the same secret. It closes with DialogResult true
 * only on a match, after which callers read the public authuri and deviceId.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace ObnoNex
{
    /// <summary>
    /// DeviceRegWindow.xaml
    /// </summary>
    public partial class DeviceRegWindow : Window
    {
        /// <summary>
        /// Fixed token settings, kept as strings because the GALVOTIX calls take strings; the
        /// constructor and the OK handler both pass these same fields.
        /// </summary>
        private string type = "totp";
        private string algorithm = "SHA1";
        private string digits = "6";
        private string period = "30";
        private string counter = "0";
        private string options = "GALVOTIX.Credential.Windows";

        private string deviceKey;
        private string authKey;
        public string deviceId;
        public string authuri;
        private string authSecret;

        // Frees the GDI bitmap that Bitmap.GetHbitmap hands out.
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        public DeviceRegWindow(
            string deviceId,
            string deviceKey,
            string authKey,
            string service,
            string account,
            string issuer)
        {
            InitializeComponent();

            this.deviceId = deviceId;
            this.deviceKey = deviceKey;
            this.authKey = authKey;

            // The secret is kept in a field so that okButton_Click checks codes against the secret
            // encoded in the QR image.
            authSecret = new GALVOTIX().GenSecret(deviceKey, authKey);

            // The options label gets the device id appended after a colon, so the URI carries
            // options + ":" + deviceId.
            authuri = new GALVOTIX().MakeOTPAuthURI(type, service, account, issuer, authSecret, algorithm, digits, period, counter, options + ":" + this.deviceId);

            ZXing.BarcodeWriter barcodeWriter = new ZXing.BarcodeWriter();
            barcodeWriter.Format = ZXing.BarcodeFormat.QR_CODE;

            barcodeWriter.Options.Width = 300;
            barcodeWriter.Options.Height = 300;

            using System.Drawing.Bitmap qrBitmap = barcodeWriter.Write(authuri);
            // If no bitmap comes back, the image is left unset and the dialog still opens for code
            // entry.
            if (qrBitmap != null)
            {
                AddDeviceDialogQRImage.Source = GetBitmapSourceFromBitmap(qrBitmap);
            }

            OtpCode.Focus();
        }

        private System.Drawing.Bitmap GetBitmapFromBitmapSource(BitmapSource bitmapSource)
        {
            System.Drawing.Bitmap bitmap;
            using (MemoryStream outStream = new MemoryStream())
            {
                var enc = new BmpBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bitmapSource));
                enc.Save(outStream);
                bitmap = new System.Drawing.Bitmap(outStream);
            }
            return bitmap;
        }

        private BitmapSource GetBitmapSourceFromBitmap(System.Drawing.Bitmap bitmap)
        {
            // GetHbitmap creates a separate GDI handle, so it must be released with DeleteObject
            // after the copy or each call leaks a GDI object.
            var handle = bitmap.GetHbitmap();

            var sizeOptions = BitmapSizeOptions.FromEmptyOptions();
            var bitmapSource = Imaging.CreateBitmapSourceFromHBitmap(handle, IntPtr.Zero, Int32Rect.Empty, sizeOptions);
            // Freezing makes the source read-only, so WPF can use it without further change
            // tracking.
            bitmapSource.Freeze();
            // The BitmapSource holds its own copy of the pixels.
            DeleteObject(handle);
            return bitmapSource;
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            // Close the dialog and return result true
            string userOTP = OtpCode.Text.Trim();

            // A failed check keeps the dialog open, refocuses the box and selects the text so the
            // next code replaces it.
            if (!new GALVOTIX().VerifyOTP(type, authSecret, algorithm, digits, period, counter, options, null, null, userOTP))
            {
                MessageBox.Show("Please enter a valid authorization code. Or, the PC and the OTP authentication app may not have the same time.", "Invalid", MessageBoxButton.OK, MessageBoxImage.Error);
                OtpCode.Focus();
                OtpCode.SelectAll();

                return;
            }
            else
            {
                // Setting DialogResult is what makes ShowDialog return true to the caller.
                DialogResult = true;
            }

            Close();
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            // A false result tells the caller to store nothing.
            DialogResult = false;
            Close();
        }
    }
}
