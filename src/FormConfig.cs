/*
 * A 400 by 500 dialog, centred on its parent, whose only control is the public PropertyGrid pg
 * docked to fill it; the form itself never gives the grid an object.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BelnoRel
{
    /// <summary>
    /// 组件参数配置窗口，属性窗口pg显示要修改的组件
    /// </summary>
    public class FormConfig : Form
    {
        public PropertyGrid pg;

        public FormConfig()
        {
            this.pg = new PropertyGrid();
            this.pg.Dock = DockStyle.Fill;
            this.Controls.Add(this.pg);
            this.ClientSize = new Size(400, 500);
            this.StartPosition = FormStartPosition.CenterParent;
        }
    }
}
