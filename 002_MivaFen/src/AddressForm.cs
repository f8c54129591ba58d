/*
 * Builds a fixed-size dialog that asks for the firm's address and checks it with Program.Normalize
 * when Continue is clicked. A rejected entry shows a message in the red label and keeps the dialog
 * open. An accepted one is stored in Host and ends the dialog with an OK result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MivaFen;

/// <summary>
/// The single question the desktop app asks: which firm is this for. The
/// browser asks by putting firmname.pelnevio.example in the address bar; a
/// one-purpose program has no address bar, so it asks here, once.
/// </summary>
internal sealed class AddressForm : Form
{
  /// <summary>
  /// Stays null until Continue accepts an address, so callers read it only after ShowDialog returns
  /// OK.
  /// </summary>
  internal string? Host { get; private set; }

  private readonly TextBox box = new();
  private readonly Label note = new();

  internal AddressForm()
  {
    SuspendLayout();
    AutoScaleDimensions = new SizeF(96F, 96F);
    AutoScaleMode = AutoScaleMode.Dpi;
    Text = "Pelnevio";
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = MinimizeBox = false;
    StartPosition = FormStartPosition.CenterScreen;
    BackColor = Color.White;
    ClientSize = new Size(440, 190);
    Font = new Font("Segoe UI", 10F);

    var head = new Label
    {
      Text = "Your firm's Pelnevio address",
      Font = new Font("Segoe UI Semibold", 13F),
      ForeColor = Color.Black, AutoSize = true,
      Location = new Point(24, 20),
    };
    var lead = new Label
    {
      Text = "For example yourfirm.pelnevio.example",
      ForeColor = Color.FromArgb(96, 96, 96),
      AutoSize = true, Location = new Point(24, 52),
    };
    // The box spans x 24 to 416, leaving a 24 margin inside the 440-wide client area; the button
    // also ends at 416.
    box.Location = new Point(24, 80);
    box.Width = 392;
    note.ForeColor = Color.FromArgb(160, 40, 40);
    note.AutoSize = true;
    note.Location = new Point(24, 110);

    var go = new Button
    {
      Text = "Continue", Location = new Point(316, 140), Width = 100, Height = 32,
      BackColor = Color.Black, ForeColor = Color.White,
      FlatStyle = FlatStyle.Flat,
    };
    go.FlatAppearance.BorderSize = 0;
    go.FlatAppearance.BorderColor = Color.FromArgb(128, 128, 128);
    // Flat style with BorderSize 0 shows no focus cue, so the border widens while the button has
    // keyboard focus.
    go.GotFocus += (_, _) => go.FlatAppearance.BorderSize = 2;
    go.LostFocus += (_, _) => go.FlatAppearance.BorderSize = 0;
    go.Click += (_, _) =>
    {
      var h = Program.Normalize(box.Text);
      if (h == null)
      {
        note.Text = "That isn't a Pelnevio address. Ask your firm's admin for it.";
        // Returning without a result leaves the dialog open for another try.
        return;
      }
      Host = h;
      DialogResult = DialogResult.OK;
      Close();
    };

    AcceptButton = go;     // Enter = the button
    box.AccessibleName = "Your firm's Pelnevio address";
    Controls.AddRange(new Control[] { head, lead, box, note, go });
    ResumeLayout(false);
    PerformLayout();
  }
}
