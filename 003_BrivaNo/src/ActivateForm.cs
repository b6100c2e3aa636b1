/*
 * Shows this PC's licence state in a fixed-size dialog that stays above other windows, and lets
 * the user enroll with a License ID and Activation code. The constructor places every control by
 * absolute position, then fills the two status labels from RalridexGate.Check(false). The Activate
 * and Check again buttons later refresh the same labels through ShowState. Activation builds a
 * production LeaseClient from RalridexGate.Settings() and enrolls. It maps the outcome back to a
 * status string with RalridexGate.StatusText and closes the dialog on success.
 */
using System;
using System.Windows.Forms;

internal class ActivateForm : Form
{
    /// <summary>
    /// Only OnActivate reads these; codeBox is cleared after a successful enrollment.
    /// </summary>
    TextBox idBox, codeBox;
    /// <summary>
    /// state holds the one-line licence status and hint the longer advice; ShowState writes both
    /// together on every case.
    /// </summary>
    Label state, hint;
    public ActivateForm()
    {
        Text = "Kestrel InDesign";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        ShowInTaskbar = true;
        ClientSize = new System.Drawing.Size(520, 270);
        RightToLeft = RightToLeft.No;

        state = new Label();
        state.Left = 16; state.Top = 16; state.Width = 488; state.Height = 22;
        Controls.Add(state);
        Label intro = new Label();
        intro.Text = "Enter the License ID and the Activation code you received from Kestrel support.";
        intro.Left = 16; intro.Top = 42; intro.Width = 488; intro.Height = 20;
        Controls.Add(intro);
        Label idLabel = new Label();
        idLabel.Text = "License ID"; idLabel.Left = 16; idLabel.Top = 72; idLabel.Width = 120;
        Controls.Add(idLabel);
        idBox = new TextBox();
        idBox.Left = 140; idBox.Top = 70; idBox.Width = 364;
        Controls.Add(idBox);
        Label codeLabel = new Label();
        codeLabel.Text = "Activation code"; codeLabel.Left = 16; codeLabel.Top = 106; codeLabel.Width = 120;
        Controls.Add(codeLabel);
        codeBox = new TextBox();
        codeBox.Left = 140; codeBox.Top = 104; codeBox.Width = 364;
        Controls.Add(codeBox);

        Button activate = new Button();
        activate.Text = "Activate"; activate.Left = 140; activate.Top = 144; activate.Width = 110;
        activate.Click += OnActivate;
        Controls.Add(activate);
        Button again = new Button();
        again.Text = "Check again"; again.Left = 260; again.Top = 144; again.Width = 110;
        again.Click += OnCheckAgain;
        Controls.Add(again);
        Button close = new Button();
        close.Text = "Close"; close.Left = 380; close.Top = 144; close.Width = 90;
        close.Click += delegate { Close(); };
        Controls.Add(close);

        hint = new Label();
        hint.Left = 16; hint.Top = 186; hint.Width = 488; hint.Height = 70;
        Controls.Add(hint);

        // Pressing Enter in either text box runs OnActivate.
        AcceptButton = activate;
        // The first labels come from the non-forced check; Check again passes true instead.
        ShowState(RalridexGate.Check(false));

        // Together with TopMost, this keeps the dialog from opening behind other windows.
        Shown += delegate
        {
            Activate();
            BringToFront();
        };
    }

    /// <summary>
    /// Any string not matched below, including "NEED" and null, falls to the not-activated text.
    /// </summary>
    void ShowState(string status)
    {
        switch (status)
        {
            case "OK":
                state.Text = "This PC is activated.";
                hint.Text = "The license is checked online about every 15 minutes while you use the tools. "
                    + "Without internet it keeps working for up to 7 days.";
                break;
            case "BLOCKED":
                state.Text = "This license was turned off.";
                hint.Text = "Ask Kestrel support for a new License ID and Activation code.";
                break;
            case "EXPIRED":
                state.Text = "This license has ended.";
                hint.Text = "Ask Kestrel support for a new License ID and Activation code.";
                break;
            case "OFFLINE":
                state.Text = "Connect to the internet, then press Check again.";
                hint.Text = "Kestrel InDesign must check the license online at least once every 7 days.";
                break;
            default:
                state.Text = "This PC is not activated.";
                hint.Text = "Each Activation code works once. The first activation needs an internet connection.";
                break;
        }
    }

    void OnActivate(object sender, EventArgs e)
    {
        // Trimming comes before the empty test, so a box holding only spaces counts as empty and
        // no request is sent.
        string id = idBox.Text.Trim();
        string code = codeBox.Text.Trim();
        if (id.Length == 0 || code.Length == 0)
        {
            MessageBox.Show(this, "Enter the License ID and the Activation code.", "Kestrel InDesign",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        Cursor = Cursors.WaitCursor;
        try
        {
            // A new client is built on each press, so the settings are read afresh every time.
            var client = BrivaNo.LeaseClient.Production(RalridexGate.Settings());
            BrivaNo.LeaseOutcome outcome = client.Enroll(id, code);
            // The labels change whatever the outcome; when it is not OK the dialog stays open with
            // the new state and no message box.
            ShowState(RalridexGate.StatusText(outcome));
            if (outcome.Ok)
            {
                codeBox.Text = "";
                // The popup text rests on an exact match of the server's message; any other
                // message, null included, shows "Activated.".
                MessageBox.Show(this, outcome.Message == "This computer is already activated."
                    ? "This computer is already activated." : "Activated.", "Kestrel InDesign",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
        }
        catch (BrivaNo.LeaseException ex)
        {
            // A server refusal is shown with its own text; other failures, such as a lost
            // connection, get the generic prefix.
            MessageBox.Show(this, ex.Message, "Kestrel InDesign", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The license could not be activated. " + ex.Message, "Kestrel InDesign",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // Restores the cursor whether enrollment succeeded, was refused or threw.
            Cursor = Cursors.Default;
        }
    }

    void OnCheckAgain(object sender, EventArgs e)
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            ShowState(RalridexGate.Check(true));
        }
        catch (Exception)
        {
            // Any failure of the check shows the not-activated text rather than an error.
            ShowState("NEED");
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }
}
