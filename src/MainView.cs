/*
 * Hosts the form that shows frames and settings and passes user input to the
 * InteractiveSurfaceController singleton, where the C, D and R keys toggle calibration, toggle
 * debug and clear the base depth. DebugMode and CallibrationMode change the window layout, and
 * each first switches off the other mode when the controller's state shows it active. The flip,
 * filter and size controls write straight into Settings. Two counters, one fed by
 * UpdateFrameCounter and one by WPF render ticks, are turned into per-second rates about four
 * times a second.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Media;

namespace InteractiveSurfaceDetectionSoftware
{
    public partial class MainView : Form
    {
        public MainView()
        {
            this.InitializeComponent();
            // KeyPreview is set in the designer, so the form receives KeyUp even while a child
            // control has focus.
            this.KeyUp += MainView_KeyUp;
            this.SetGuiOptions();

            // Raised once per WPF render pass and used here as a steady tick for the displayed
            // rate.
            CompositionTarget.Rendering += this.OnDrawUpdateFrameCounter;

        }

        private void MainView_KeyUp(Object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.C)
            {
                InteractiveSurfaceController.Instance.ToggleCallibrationMode();
            }
            else if (e.KeyCode == Keys.D)
            {
                InteractiveSurfaceController.Instance.ToggleDebugMode();
            }
            else if (e.KeyCode == Keys.R)
            {
                InteractiveSurfaceController.Instance.ClearBaseDepth();
            }
        }

        public void NewFrameImage(Bitmap image)
        {
            // A disabled picture box keeps its last image.
            if (I_FrameImage.Enabled) I_FrameImage.Image = image;

        }

        public void DebugMode(bool active, bool showGUI)
        {
            // The controller's state is not changed here, and CallibrationMode calls back only for
            // debug states, so the mutual call goes at most one level deep.
            if (InteractiveSurfaceController.Instance.AppState == ApplicationState.CALLIBRATE)
            {
                this.CallibrationMode(false, showGUI);
            }


            InteractiveSurfaceController.Instance.SendFeedback(Process.GetCurrentProcess().StartInfo.WindowStyle.ToString(), MessageTypes.WARNING);

            if (showGUI)
            {
                // Restoring first makes the later Maximized assignment a real state change,
                // applied after the border is removed.
                this.WindowState = FormWindowState.Normal;

                if (active)
                {
                    this.FormBorderStyle = FormBorderStyle.None;
                    this.WindowState = FormWindowState.Maximized;

                    this.P_Settings.Enabled = true;
                    this.P_Settings.Show();
                    this.SetGuiOptions();
                    this.I_FrameImage.Show();
                }
                else
                {
                    this.FormBorderStyle = FormBorderStyle.Sizable;

                    this.P_Settings.Enabled = false;
                    this.P_Settings.Hide();
                    // Settings are saved whenever debug mode is left with the GUI shown.
                    Settings.Save();
                    this.I_FrameImage.Hide();
                }
            }
        }

        public void CallibrationMode(bool active, bool showGUI)
        {
            if (InteractiveSurfaceController.Instance.AppState == ApplicationState.DEBUG_BLOB
                || InteractiveSurfaceController.Instance.AppState == ApplicationState.DEBUG_DETECT
                || InteractiveSurfaceController.Instance.AppState == ApplicationState.DEBUG_DEPTH
                )
            {
                this.DebugMode(false, showGUI);
            }

            if (showGUI)
            {
                if (active)
                {
                    this.I_FrameImage.Show();
                    // Uses the working-area size of the first screen in Screen.AllScreens.
                    this.Size = Screen.AllScreens[0].WorkingArea.Size;
                }
                else
                {
                    this.I_FrameImage.Hide();
                    this.Size = new Size(300, 300);
                }
            }
        }

        private void SetGuiOptions()
        {
            this.CB_HFlip.Checked = Settings.FLIPHORIZONTALLY;
            this.CB_VFlip.Checked = Settings.FLIPVERTICALLY;

            // Values must lie within the control's range, which the designer leaves at 0 to 100,
            // or the assignment throws; changing a value also raises the changed handlers, which
            // write the same value back.
            this.UD_Filter.Value = Settings.NOISETHRESHOLD;
            this.UD_MinSize.Value = Settings.MINIMALOBJECTSIZE;
        }

        private int _ProcessedFrames = 0;
        private DateTime _FrameTimer = DateTime.Now;

        private int _Frames = 0;

        public void UpdateFrameCounter()
        {
            _ProcessedFrames++;
        }

        private void OnDrawUpdateFrameCounter(Object sender, EventArgs arg)
        {
            _Frames++;
            // Once more than 250 ms have passed, both counts are scaled to per-second rates: 30
            // processed frames in 300 ms gives 30 × 1000 / 300 = 100.
            if (DateTime.Now.Subtract(_FrameTimer).TotalMilliseconds > 250d)
            {
                this.L_ProcessedCounter.Text = Math.Round(_ProcessedFrames * (1000d / DateTime.Now.Subtract(_FrameTimer).TotalMilliseconds)).ToString();
                this.L_FrameCounter.Text = Math.Round(_Frames * (1000d / DateTime.Now.Subtract(_FrameTimer).TotalMilliseconds)).ToString();


                this._FrameTimer = DateTime.Now;

                this._ProcessedFrames = 0;
                this._Frames = 0;
            }
        }

        private void CB_HFlip_CheckedChanged(Object sender, EventArgs e)
        {
            Settings.FLIPHORIZONTALLY = this.CB_HFlip.Checked;
        }

        private void CB_VFlip_CheckedChanged(Object sender, EventArgs e)
        {
            Settings.FLIPVERTICALLY = this.CB_VFlip.Checked;
        }

        private void UD_MinSize_ValueChanged(Object sender, EventArgs e)
        {
            // The control's 0 to 100 range always fits in a byte.
            Settings.MINIMALOBJECTSIZE = (byte)this.UD_MinSize.Value;
        }

        private void UD_Filter_ValueChanged(Object sender, EventArgs e)
        {
            Settings.NOISETHRESHOLD = (byte)this.UD_Filter.Value;
        }

        private void I_FrameImage_MouseClick(Object sender, MouseEventArgs e)
        {
            if (InteractiveSurfaceController.Instance.AppState == ApplicationState.CALLIBRATE)
            {
                // The picture box stretches the image, so clicks are scaled by frame size over box
                // size: in a 960 × 540 box, a click at (100, 50) maps to (200, 100) on a 1920 ×
                // 1080 colour frame.
                float scaleX = (float)Settings.COLOURFRAMEWIDTH / I_FrameImage.Width;
                float scaleY = (float)Settings.COLOURFRAMEHEIGHT / I_FrameImage.Height;

                InteractiveSurfaceController.Instance.OnImageClick(
                    new Point((int)Math.Round(e.X * scaleX), (int)Math.Round(e.Y * scaleY))
                    );
            }
        }
    }
}
