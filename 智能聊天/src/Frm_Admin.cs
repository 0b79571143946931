/*
 * A settings window. The PropertyGrid edits the live plugin.option object directly, so edits apply
 * as soon as they are made. The Save button only calls WriteOption to persist the current values.
 */
using System;
using System.Windows.Forms;

namespace 智能聊天
{
    /// <summary>
    /// 设置界面：编辑 plugin.option，保存写入 ini
    /// </summary>
    public class Frm_Admin : Form
    {
        private readonly PropertyGrid grid = new PropertyGrid();
        private readonly Button save = new Button();

        public Frm_Admin()
        {
            Text = "智能聊天设置";
            ClientSize = new System.Drawing.Size(480, 560);
            grid.Dock = DockStyle.Fill;
            grid.SelectedObject = plugin.option;
            save.Text = "保存(&S)";
            save.Dock = DockStyle.Bottom;
            save.Click += new EventHandler(save_Click);
            Controls.Add(grid);
            Controls.Add(save);
        }

        private void save_Click(object sender, EventArgs e)
        {
            plugin.option.WriteOption();
        }
    }
}
