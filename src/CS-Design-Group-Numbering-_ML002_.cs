/*
 * Starts a Windows Forms tool and supplies a reusable progress dialog. Main builds a MainApp,
 * whose constructor checks the arguments and connects through DGNControl. It then asks
 * cs_net_lib.Security for permission and only then runs the DesignGroupNumbering form.
 * ProgressForm holds one progress bar whose range, value and caption are set by callers;
 * UpdateProgressBar steps it by one and wraps around.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Tekla.Structures.Model;
using T3DModel = Tekla.Structures.Model;

namespace DesignGroupNumbering
{
    public class MainApp
    {
        protected T3DModel.Model TSModel;
        DGNControl dgnControl;

        /// <summary>
        /// Replaces dgnControl with a new instance on each call and returns its TSConnection
        /// result; false makes the constructor exit before any window appears.
        /// </summary>
        protected bool ConnectTS()
        {
            dgnControl = new DGNControl();
            return dgnControl.TSConnection();
        }

        /// <summary>
        /// Only no arguments or a first argument of "1" goes on to connect; any other first
        /// argument leaves proceed false, so the app exits without showing the window.
        /// </summary>
        public MainApp(string[] arguments)
        {
            bool proceed = arguments.Length == 0 || arguments[0] == "1";
            TSModel = new T3DModel.Model();

            if (proceed)
            {
                proceed = ConnectTS();
            }

            // Called before both the exit path and form creation, so the styles are in place for
            // the form shown later.
            Application.EnableVisualStyles();
            if (!proceed)
            {
                Application.Exit();
                return;
            }

            cs_net_lib.Security security = cs_net_lib.Security.GetInstance();
            security.SecretProgramNameString = ("JOINTS-GENERATOR");
            security.SecretVersionNumberString = "1.5";
            // When permission is refused, the constructor simply returns and Main ends without a
            // window.
            if (security.ObtainPermission(true) == true)
            {
                DesignGroupNumbering form = new DesignGroupNumbering();
                // The form is shown owned by the Tekla main window before Run, which blocks until
                // that same form closes.
                form.Show(Tekla.Structures.TeklaStructures.MainWindow);
                Application.Run(form);

            }
        }
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the thread running the message loop.
        /// </summary>
        [STAThread]
        private static void Main(string[] arguments)
        {
            new MainApp(arguments);
        }

    }
    public class ProgressForm : Form
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.Windows.Forms.ProgressBar TPBar;
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Class Constructor ProgressForm Inherits the System.Windows.Forms.Form Class
        /// </summary>
        public ProgressForm()
        {
            //
            // Required to support the Windows Forms Designer
            //
            InitializeComponent();
            // The bar runs 0 to 100 until SetProgressBarMaximum changes it.
            TPBar.Minimum = 0;
            TPBar.Maximum = 100;
            TPBar.Value = 0;
        }

        /// <summary>
        /// Clean up all of the resources that are being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
        void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resource = new System.ComponentModel.ComponentResourceManager(typeof(ProgressForm));

            TPBar = new System.Windows.Forms.ProgressBar();
            SuspendLayout();

            TPBar.Location = new System.Drawing.Point(8, 8);
            TPBar.Name = "TPBar";
            TPBar.Size = new System.Drawing.Size(384, 32);
            TPBar.TabIndex = 0;

            AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            ClientSize = new System.Drawing.Size(400, 46);
            this.Controls.Add(TPBar);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            Icon = (Icon)resource.GetObject("$this.Icon");
            MaximizeBox = false;
            Name = "ProgressBarForm";
            Text = "Saving, please wait...";
            ResumeLayout(false);
        }


        #region Values editing methods
        public void SetProgressBarMaximum(int Max)
        {
            TPBar.Maximum = Max;
        }
        public void SetProgressBarValue(int nValue)
        {
            // The ProgressBar throws ArgumentOutOfRangeException if nValue lies outside
            // Minimum..Maximum.
            TPBar.Value = nValue;
        }
        public System.Windows.Forms.ProgressBar GetProgressBar()
        {
            return TPBar;
        }
        public void SetProgressBarMessage(string message)
        {
            // Sets the window caption, not text inside the bar.
            Text = message;
        }
        public void UpdateProgressBar()
        {

            // With Maximum 3 and Minimum 0, repeated calls give 0, 1, 2, 3, 0, so the bar cycles
            // instead of overflowing.
            if (TPBar.Value < TPBar.Maximum)
            {
                TPBar.Value = TPBar.Value + 1;
            }
            else
            {
                TPBar.Value = TPBar.Minimum;
            }
        }
        #endregion


    }

}
