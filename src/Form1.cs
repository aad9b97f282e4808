namespace EvviTor
{
    using System.Drawing;
    using System.Windows.Forms;

    // The capture window: placed over what to capture, its client area is captured once its button is clicked.
    public class Form1 : Form
    {
        public Form1()
        {
            Text = "Bratania Uploader";
            BackColor = Color.Magenta;
            TransparencyKey = BackColor; // See through the client area.

            Button captureButton = new Button();
            captureButton.Text = "Take Screenshot";
            captureButton.AutoSize = true;
            captureButton.DialogResult = DialogResult.OK;
            captureButton.BackColor = SystemColors.Control;
            Controls.Add(captureButton);
        }
    }
}
