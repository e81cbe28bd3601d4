/*
 * Shows a window with a fixed title and two auto-sized labels: the customer name it is given, and
 * the remote entry code or, when that code is empty, a not-found message.
 */
using System.Windows.Forms;

namespace JaldaZo.RemoteLauncher
{
    public class MainForm : Form
    {
        public MainForm(string code, string customer)
        {
            Text = "新创远程 1.9.6";
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // The right and bottom padding keep the grow-and-shrink form from ending flush against
            // its labels.
            Padding = new Padding(0, 0, 20, 20);
            StartPosition = FormStartPosition.CenterScreen;
            Label customerLabel = new Label();
            customerLabel.AutoSize = true;
            customerLabel.Location = new System.Drawing.Point(20, 25);
            customerLabel.Text = "客户：" + customer;
            Label codeLabel = new Label();
            codeLabel.AutoSize = true;
            codeLabel.Location = new System.Drawing.Point(20, 60);
            // The code must be non-null because its Length is read directly; an empty string
            // selects the not-found text.
            codeLabel.Text = code.Length > 0 ? "企业远程入口代码：" + code : "未找到企业远程入口代码";
            Controls.Add(customerLabel);
            Controls.Add(codeLabel);
        }
    }
}
