/*
 * Shows small borderless pop-ups near the bottom-right of the primary screen's working area, each
 * with a picture fetched from a URL, a bold title and a message. ShowImageToastAsync closes its
 * pop-up after five seconds. ShowInteractiveToast adds Open and Dismiss buttons, stays until
 * closed and reports the close through a callback. Both await the download first, then build the
 * form with CreateToast and place it with ShowToast, so nothing appears until the download ends or
 * fails.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LorlaTro
{
    public static class ToastHelper
    {
        public static async Task ShowImageToastAsync(string title, string message, string imageUrl)
        {
            Form toast = CreateToast(title, message, await DownloadImageAsync(imageUrl));
            // A WinForms timer, so Tick runs on the UI thread that owns the form; disposing it on
            // the first tick makes it fire only once.
            Timer timer = new Timer();
            timer.Interval = 5000;
            timer.Tick += (s, e) =>
            {
                timer.Dispose();
                toast.Close();
            };
            timer.Start();
            ShowToast(toast);
        }

        public static async void ShowInteractiveToast(string title, string text, string imageUrl, Action closed)
        {
            Form toast = CreateToast(title, text, await DownloadImageAsync(imageUrl));
            Button openButton = new Button { Text = "Open", Bounds = new Rectangle(80, 80, 110, 28) };
            openButton.Click += (s, e) =>
            {
                MainForm.ShowMainFormFromAnotherInstance();
                toast.Close();
            };
            Button dismissButton = new Button { Text = "Dismiss", Bounds = new Rectangle(200, 80, 110, 28) };
            dismissButton.Click += (s, e) => toast.Close();
            toast.Controls.Add(openButton);
            toast.Controls.Add(dismissButton);
            // Grows the form from 80 to 120 so the buttons, spanning y 80 to 108, fall inside it.
            // This has to come before ShowToast, which reads Height to place the form.
            toast.Height += 40;
            // Runs the callback for Open, for Dismiss and for any other close.
            toast.FormClosed += (s, e) => closed();
            ShowToast(toast);
        }

        private static async Task<Image> DownloadImageAsync(string imageUrl)
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    // Any failure lands in the catch, whether the URL is bad, the request fails or
                    // the bytes are not an image.
                    return Image.FromStream(new MemoryStream(await client.GetByteArrayAsync(imageUrl)));
                }
            }
            catch (Exception)
            {
                return null; // The toast shows without the picture
            }
        }

        private static Form CreateToast(string title, string message, Image image)
        {
            Form toast = new Form();
            toast.FormBorderStyle = FormBorderStyle.None;
            toast.StartPosition = FormStartPosition.Manual;
            toast.ShowInTaskbar = false;
            toast.TopMost = true;
            toast.BackColor = Color.White;
            toast.Size = new Size(320, 80);
            // The picture box keeps Text empty, so a toast's control texts are an empty string,
            // then the title, then the message.
            toast.Controls.Add(new PictureBox { Image = image, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(10, 10, 60, 60) });
            toast.Controls.Add(new Label { Text = title, Font = new Font(toast.Font, FontStyle.Bold), Bounds = new Rectangle(80, 12, 230, 20) });
            toast.Controls.Add(new Label { Text = message, Bounds = new Rectangle(80, 36, 230, 40) });
            return toast;
        }

        private static void ShowToast(Form toast)
        {
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // Example: a 1920 by 1040 working area puts a 320 by 80 toast at 1590, 950, ten pixels
            // in from the corner.
            toast.Location = new Point(area.Right - toast.Width - 10, area.Bottom - toast.Height - 10);
            toast.Show();
        }
    }
}
