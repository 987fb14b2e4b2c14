using System;
  
using System.Windows.Forms;
  


namespace TestMailSetting
{
    /// <summary>
    /// Sends a test mail using the configured journal settings.
    /// </summary>
    public class TestMailSetting : System.Windows.Forms.Form
    {

        #region -- member components -----------
        private System.ComponentModel.IContainer components = null;

        #endregion -------------
        //
        //
        // { --------- Constructor --------
        public TestMailSetting()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

        }


        //
        // event ---------- OnLoad
        private void TestMailSetting_Load(object sender, System.EventArgs e)
        {
            // Hide the form so the message boxes are the only window the user sees.
            this.Visible = false;
            //--------  local variable --------------
            
            CDO.Message Msg = new CDO.Message(); // new instance of message
            Msg.Subject = "Test";
            Msg.TextBody = "Test";
            EvraRex.Mailer Mailer = new EvraRex.Mailer();
            // Sender and recipient come from the journal settings and are passed in here rather
            // than set on the message, which carries only subject and body.
            if ( Mailer.sendmail( EvraRex.GlobalConfig.getJrnFromAddress(),EvraRex.GlobalConfig.getJournalAddressValue(), Msg))
            {
                MessageBox.Show("Sent test mail to "+EvraRex.GlobalConfig.getJournalAddressValue()+" via "+EvraRex.GlobalConfig.getSmtpHostValue());
            }
            else
            {
                MessageBox.Show("Cannot send test mail to "+EvraRex.GlobalConfig.getJournalAddressValue()+" via "+EvraRex.GlobalConfig.getSmtpHostValue());
            
            }
            // MessageBox.Show blocks until dismissed, so this runs after the result is read and
            // ends the loop started in Main.
            Application.Exit();
        }

 

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if( components != null )
                    components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TestMailSetting));
            this.SuspendLayout();
            // 
            // TestMailSetting
            // 
            this.ClientSize = new System.Drawing.Size(292, 266);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "TestMailSetting";
            this.ShowInTaskbar = false;
            this.Text = "Form1";
            this.Load += new System.EventHandler(this.TestMailSetting_Load);
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // All the work happens in the Load handler, so Run returns once that handler exits the
            // application.
            Application.Run(new TestMailSetting());
        }

    }
}
