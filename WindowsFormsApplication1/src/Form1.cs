/*
 * Builds a small window whose four text fields and five buttons drive one cl_KNXcom instance, held
 * for the form's lifetime. Each click handler reads the fields, makes one call and writes the
 * result, together with the current connection state, into the status label.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WindowsFormsApplication1
{
    public class Form1 : Form
    {
        private cl_KNXcom knxCom = new cl_KNXcom();
        private TextBox textBoxAddress, textBoxObjectIndex, textBoxPropertyId, textBoxValue;
        private Label labelStatus;

        public Form1()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            Text = "Form1";
            ClientSize = new Size(540, 150);
            textBoxAddress = AddField("Address", 0, "");
            textBoxObjectIndex = AddField("Object index", 1, "5");
            textBoxPropertyId = AddField("Property id", 2, "247");
            textBoxValue = AddField("Value (hex)", 3, "");
            AddButton("Find", 0, buttonFind_Click);
            AddButton("Read", 1, buttonRead_Click);
            AddButton("Write", 2, buttonWrite_Click);
            AddButton("Prog mode off", 3, buttonProgModeOff_Click);
            AddButton("Close", 4, buttonClose_Click);
            labelStatus = new Label { Location = new Point(10, 120), AutoSize = true };
            Controls.Add(labelStatus);
        }

        private TextBox AddField(string name, int column, string text)
        {
            // Places a caption and a 120-pixel text box in a 130-pixel column; column 0 starts at
            // x = 10.
            Controls.Add(new Label { Text = name, Location = new Point(10 + column * 130, 10), AutoSize = true });
            TextBox textBox = new TextBox { Text = text, Location = new Point(10 + column * 130, 30), Width = 120 };
            Controls.Add(textBox);
            return textBox;
        }

        private void AddButton(string text, int column, EventHandler click)
        {
            // Buttons use 104-pixel columns, so the fifth ends at 10 + 4 * 104 + 100 = 526, inside
            // the 540-pixel client width.
            Button button = new Button { Text = text, Location = new Point(10 + column * 104, 70), Width = 100 };
            button.Click += click;
            Controls.Add(button);
        }

        // "1.1.5" gives 0x1105, the inverse of the address that IndividualAddressProgModeRead formats.
        private uint Address()
        {
            string[] parts = textBoxAddress.Text.Split('.');
            // Area, line and device take bits 12-15, 8-11 and 0-7, so "15.15.255" gives 0xFFFF.
            // Text with fewer than three dot-separated numbers makes the indexing or the parsing
            // throw.
            return uint.Parse(parts[0]) << 12 | uint.Parse(parts[1]) << 8 | uint.Parse(parts[2]);
        }

        private void ShowStatus(string text)
        {
            labelStatus.Text = text + "   connected: " + knxCom.GetBoolServerCon();
        }

        private void buttonFind_Click(object sender, EventArgs e)
        {
            string address = knxCom.IndividualAddressProgModeRead();
            // "0" is what cl_KNXcom returns when no device is found, so in that case the address
            // field keeps its last value.
            if (address != "0")
                textBoxAddress.Text = address;
            ShowStatus((address == "0" ? "No device in programming mode" : "Found " + address) + " " + knxCom.warningString);
        }

        private void buttonRead_Click(object sender, EventArgs e)
        {
            byte[] buffer = knxCom.Read(Address(), uint.Parse(textBoxObjectIndex.Text), uint.Parse(textBoxPropertyId.Text));
            ShowStatus(buffer == null ? "The device did not answer" : "Read " + BitConverter.ToString(buffer));
        }

        private void buttonWrite_Click(object sender, EventArgs e)
        {
            // Spaces and dashes are dropped so that the dash-separated form shown by Read can be
            // pasted back: "12-34" becomes {0x12, 0x34}. The halving ignores an odd last digit,
            // and a non-hex pair makes Convert.ToByte throw.
            string hex = textBoxValue.Text.Replace(" ", "").Replace("-", "");
            byte[] buffer = new byte[hex.Length / 2];
            for (int i = 0; i < buffer.Length; i++)
                buffer[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            bool written = knxCom.Write(Address(), uint.Parse(textBoxObjectIndex.Text), uint.Parse(textBoxPropertyId.Text), buffer);
            // Write returns false when no port could be opened; as KNXcomTests shows, a device
            // that does not answer still gives true.
            ShowStatus(written ? "Written" : "The port could not be opened");
        }

        private void buttonProgModeOff_Click(object sender, EventArgs e)
        {
            knxCom.SwitchProgMode(Address());
            ShowStatus("Programming mode switched off at " + textBoxAddress.Text);
        }

        private void buttonClose_Click(object sender, EventArgs e)
        {
            knxCom.Close();
            ShowStatus("Closed");
        }
    }
}
