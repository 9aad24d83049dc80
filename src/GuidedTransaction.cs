/*
 * A dialog that adds one single-occurrence transaction actor to the shared projector. Load fills
 * both fund lists from the projector's funds. Save validates the inputs, builds an Actor with
 * OnceOnly periodicity and a count of 1 on the picked date, adds it to the projector's Actors and
 * marks the main form as changed. After saving, the dialog either resets the name and amount or
 * closes, depending on the checkbox.
 */
#region

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Continuum.Classes;

#endregion

namespace Continuum {
    public class GuidedTransaction : Form {
        private Panel panel2;
        private Label label1;
        private Panel panel1;
        private Button btnCancel;
        private Button btnSave;
        private ComboBox ddlFeederFund;
        private Label label9;
        private TextBox txtActorName;
        private Label label2;
        private ComboBox ddlPrimaryFund;
        private Label label3;
        private Label label4;
        private TextBox txtTransactionAmount;
        private DateTimePicker dtpTransactionDate;
        private Label label5;
        private CheckBox chkLeaveOpen;
        private LinkLabel lnkOnlineHelp;

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            panel2 = new Panel();
            label1 = new Label();
            panel1 = new Panel();
            chkLeaveOpen = new CheckBox();
            btnCancel = new Button();
            btnSave = new Button();
            ddlFeederFund = new ComboBox();
            label9 = new Label();
            txtActorName = new TextBox();
            label2 = new Label();
            ddlPrimaryFund = new ComboBox();
            label3 = new Label();
            label4 = new Label();
            txtTransactionAmount = new TextBox();
            dtpTransactionDate = new DateTimePicker();
            label5 = new Label();
            lnkOnlineHelp = new LinkLabel();
            panel2.SuspendLayout();
            panel1.SuspendLayout();
            SuspendLayout();

            // panel2
            panel2.BackColor = Color.SlateGray;
            panel2.Controls.Add(lnkOnlineHelp);
            panel2.Controls.Add(label1);
            panel2.Dock = DockStyle.Top;
            panel2.Location = new Point(0, 0);
            panel2.Name = "panel2";
            panel2.Size = new Size(459, 45);
            panel2.TabIndex = 32;

            // label1
            label1.AutoSize = true;
            label1.Font = new Font("Microsoft Sans Serif", 14F, FontStyle.Regular, GraphicsUnit.Point, 0);
            label1.ForeColor = Color.WhiteSmoke;
            label1.Location = new Point(12, 9);
            label1.Name = "label1";
            label1.Size = new Size(214, 24);
            label1.TabIndex = 0;
            label1.Text = "Add single transactions :";

            // panel1
            panel1.BackColor = Color.Gainsboro;
            panel1.Controls.Add(chkLeaveOpen);
            panel1.Controls.Add(btnCancel);
            panel1.Controls.Add(btnSave);
            panel1.Dock = DockStyle.Bottom;
            panel1.Location = new Point(0, 237);
            panel1.Name = "panel1";
            panel1.Size = new Size(459, 42);
            panel1.TabIndex = 33;

            // chkLeaveOpen
            chkLeaveOpen.AutoSize = true;
            chkLeaveOpen.Location = new Point(20, 11);
            chkLeaveOpen.Name = "chkLeaveOpen";
            chkLeaveOpen.Size = new Size(172, 17);
            chkLeaveOpen.TabIndex = 5;
            chkLeaveOpen.Text = "Leave form loaded after saving";
            chkLeaveOpen.UseVisualStyleBackColor = true;

            // btnCancel
            btnCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnCancel.Location = new Point(367, 7);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(75, 23);
            btnCancel.TabIndex = 7;
            btnCancel.Text = "Cancel";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += btnCancel_Click;

            // btnSave
            btnSave.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnSave.Location = new Point(284, 7);
            btnSave.Name = "btnSave";
            btnSave.Size = new Size(75, 23);
            btnSave.TabIndex = 6;
            btnSave.Text = "Save";
            btnSave.UseVisualStyleBackColor = true;
            btnSave.Click += btnSave_Click;

            // ddlFeederFund
            ddlFeederFund.DropDownStyle = ComboBoxStyle.DropDownList;
            ddlFeederFund.FormattingEnabled = true;
            ddlFeederFund.Location = new Point(240, 149);
            ddlFeederFund.Name = "ddlFeederFund";
            ddlFeederFund.Size = new Size(164, 21);
            ddlFeederFund.TabIndex = 3;

            // label9
            label9.AutoSize = true;
            label9.Location = new Point(26, 123);
            label9.Name = "label9";
            label9.Size = new Size(139, 13);
            label9.TabIndex = 35;
            label9.Text = "Fund to post transaction to :";

            // txtActorName
            txtActorName.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, 0);
            txtActorName.Location = new Point(241, 63);
            txtActorName.Name = "txtActorName";
            txtActorName.Size = new Size(200, 23);
            txtActorName.TabIndex = 0;
            txtActorName.Text = "Sample Transaction";

            // label2
            label2.AutoSize = true;
            label2.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Bold, GraphicsUnit.Point, 0);
            label2.Location = new Point(17, 63);
            label2.Name = "label2";
            label2.Size = new Size(219, 17);
            label2.TabIndex = 37;
            label2.Text = "Name this transaction Actor :";

            // ddlPrimaryFund
            ddlPrimaryFund.DropDownStyle = ComboBoxStyle.DropDownList;
            ddlPrimaryFund.FormattingEnabled = true;
            ddlPrimaryFund.Location = new Point(241, 120);
            ddlPrimaryFund.Name = "ddlPrimaryFund";
            ddlPrimaryFund.Size = new Size(163, 21);
            ddlPrimaryFund.TabIndex = 2;

            // label3
            label3.AutoSize = true;
            label3.Location = new Point(26, 152);
            label3.Name = "label3";
            label3.Size = new Size(201, 13);
            label3.TabIndex = 39;
            label3.Text = "Fund to debit transaction from (Optional) :";

            // label4
            label4.AutoSize = true;
            label4.Location = new Point(26, 182);
            label4.Name = "label4";
            label4.Size = new Size(120, 13);
            label4.TabIndex = 41;
            label4.Text = "Amount of Transaction :";

            // txtTransactionAmount
            txtTransactionAmount.Location = new Point(240, 182);
            txtTransactionAmount.Name = "txtTransactionAmount";
            txtTransactionAmount.Size = new Size(110, 20);
            txtTransactionAmount.TabIndex = 4;
            txtTransactionAmount.Text = "0.00";
            txtTransactionAmount.KeyDown += txtTransactionAmount_KeyDown;

            // dtpTransactionDate
            dtpTransactionDate.Location = new Point(241, 93);
            dtpTransactionDate.Name = "dtpTransactionDate";
            dtpTransactionDate.Size = new Size(200, 20);
            dtpTransactionDate.TabIndex = 1;

            // label5
            label5.AutoSize = true;
            label5.Location = new Point(26, 93);
            label5.Name = "label5";
            label5.Size = new Size(145, 13);
            label5.TabIndex = 44;
            label5.Text = "Date to post Transaction on :";

            // lnkOnlineHelp
            lnkOnlineHelp.AutoSize = true;
            lnkOnlineHelp.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lnkOnlineHelp.Location = new Point(360, 13);
            lnkOnlineHelp.Name = "lnkOnlineHelp";
            lnkOnlineHelp.Size = new Size(82, 17);
            lnkOnlineHelp.TabIndex = 33;
            lnkOnlineHelp.TabStop = true;
            lnkOnlineHelp.Text = "Online Help";
            lnkOnlineHelp.LinkClicked += lnkOnlineHelp_LinkClicked;

            // GuidedTransaction
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(459, 279);
            Controls.Add(label5);
            Controls.Add(dtpTransactionDate);
            Controls.Add(txtTransactionAmount);
            Controls.Add(label4);
            Controls.Add(ddlPrimaryFund);
            Controls.Add(label3);
            Controls.Add(txtActorName);
            Controls.Add(label2);
            Controls.Add(ddlFeederFund);
            Controls.Add(label9);
            Controls.Add(panel1);
            Controls.Add(panel2);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "GuidedTransaction";
            Text = "GuidedTransaction";
            Load += GuidedTransaction_Load;
            panel2.ResumeLayout(false);
            panel2.PerformLayout();
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        private IContainer components = null;

        public GuidedTransaction() {
            InitializeComponent();
        }

        /// <summary>
        /// The blank first feeder entry is how the user chooses no feeder fund. The primary list
        /// has no blank entry, so its SelectedItem stays null until the user picks a fund, and
        /// ValidateForm checks for that.
        /// </summary>
        private void GuidedTransaction_Load(object sender, EventArgs e) {
            ddlFeederFund.Items.Add("");
            foreach (Fund fund in MainForm.projector.Funds) {
                ddlPrimaryFund.Items.Add(fund.Name);
                ddlFeederFund.Items.Add(fund.Name);
            }
        }

        /// <summary>
        /// Only the name and amount are reset. The date and both fund selections carry over to the
        /// next entry.
        /// </summary>
        private void ClearForm() {
            txtActorName.Text = "Sample Transaction";
            txtTransactionAmount.Text = "0.00";
        }

        /// <summary>
        /// Every failing check is appended to one message, so the user sees all problems at once
        /// rather than only the first.
        /// </summary>
        private bool ValidateForm() {
            var strErrorList = "";

            // Trimming writes back into the box, so the duplicate check and the saved actor both
            // use the trimmed name.
            txtActorName.Text = txtActorName.Text.Trim();
            if (txtActorName.Text == "")
                strErrorList += "- You must enter a valid Actor Name\n";
            else {
                if (MainForm.projector.FindActor(txtActorName.Text) != null)
                    strErrorList += "- An actor by that name already exists!\n";
            }

            if (ddlPrimaryFund.SelectedItem == null)
                strErrorList += "- You must select a valid Fund to post to\n";

            // Any parse failure lands in the bare catch, including empty text and overflow. For
            // example, "1.2.3" and "-", which the key filter lets through, are rejected here.
            try {
                decimal.Parse(txtTransactionAmount.Text);
            }
            catch {
                strErrorList += "- You must enter a valid Transaction Amount\n";
            }

            if (strErrorList == "") return true;
            else {
                MessageBox.Show("Please correct the following errors :\n" + strErrorList, "Unable to save transaction",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                return false;
            }
        }

        private void btnSave_Click(object sender, EventArgs e) {
            if (!ValidateForm()) return;

            // The amount is parsed again because ValidateForm discards it; this cannot throw,
            // since the same text just passed validation.
            var transactionAmount = decimal.Parse(txtTransactionAmount.Text);

            Actor myActor = null;
            // Empty text means the blank feeder entry, so the constructor without a feeder fund is
            // used.
            if (ddlFeederFund.Text == "") {
                myActor = new Actor(txtActorName.Text, ddlPrimaryFund.Text, ActorPeriodicityEnum.OnceOnly,
                                    1, dtpTransactionDate.Value.Date, transactionAmount);
            }
            else {
                myActor = new Actor(txtActorName.Text, ddlPrimaryFund.Text, ddlFeederFund.Text,
                                    ActorPeriodicityEnum.OnceOnly, 1, dtpTransactionDate.Value.Date,
                                    transactionAmount);
            }

            MainForm.projector.Actors.Add(myActor);
            MainForm.InstanceRef.HasChanged = true;

            if (chkLeaveOpen.Checked)
                ClearForm();
            else
                Close();
        }

        private void btnCancel_Click(object sender, EventArgs e) {
            Close();
        }

        private void txtTransactionAmount_KeyDown(object sender, KeyEventArgs e) {
            // KeyValue 48 to 57 are the top-row digits and KeyCode 96 to 105 the numpad digits.
            // Apart from these, only the decimal, period, minus and subtract keys, backspace,
            // delete, insert and the left and right arrows get through; every other key press is
            // suppressed.
            if (((e.KeyValue < 48) || (e.KeyValue > 57)) && ((int)e.KeyCode < 96 || (int)e.KeyCode > 105) &&
                ((e.KeyCode != Keys.Decimal) && (e.KeyCode != Keys.Back) && (e.KeyCode != Keys.OemPeriod) &&
                 (e.KeyCode != Keys.Delete) && (e.KeyCode != Keys.Insert) && (e.KeyCode != Keys.OemMinus) &&
                 (e.KeyCode != Keys.Subtract) && (e.KeyCode != Keys.Left)) && (e.KeyCode != Keys.Right))
                e.SuppressKeyPress = true;
        }

        private void lnkOnlineHelp_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // UseShellExecute hands the address to the system's default handler. Disposing the
            // Process afterwards releases only this object, not the program it opened.
            var psi = new ProcessStartInfo
            {
                FileName = "http://apphelp.example/OnlineHelp/GuidedTransactions.aspx",
                UseShellExecute = true
            };
            using (var process = new Process { StartInfo = psi })
                process.Start();
        }
    }
}
