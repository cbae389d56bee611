using System.Collections.Generic;

namespace BelnoRel.IEC62056_21
{
    /// <summary>
    /// IEC62056_21数据信息
    /// </summary>
    public class RSDataMsg
    {
        private List<string> m_data;
        private List<bool> m_block;
        private List<string> m_di;
        private List<string> m_value;
        private List<string> m_unit;

        public RSDataMsg()
        {
            m_data = new List<string>();
            m_block = new List<bool>();
            m_di = new List<string>();
            m_value = new List<string>();
            m_unit = new List<string>();
        }

        /// <summary>
        /// 根据数据项的组合格式
        /// </summary>
        public void Fill(string line)
        {
            // Splits a line like "1.8.0(123.4*kWh)" into identifier, value and unit, one bracket
            // group per pass, until no '(' or ')' is left in what remains.
            int bkleft = 0;
            int bkright = 0;
            int starindex = 0;

            while (true)
            {
                string s;
                string valstr;
                string distr;
                string unitstr;
                s = "";
                distr = "";
                valstr = "";
                unitstr = "";
                bkleft = line.IndexOf('(');
                if (bkleft < 0)
                {
                    return;
                }
                // The first ')' is taken even when it comes before the first '(', so a stray ')'
                // early in the line makes the lengths below negative and Substring throws.
                bkright = line.IndexOf(')');
                if (bkright < 0)
                {
                    return;
                }
                s = line.Substring(0, bkright + 1);
                distr = line.Substring(0, bkleft);
                valstr = line.Substring(bkleft + 1, bkright - bkleft - 1);
                // Text after the first '*' inside the brackets is the unit; "(123.4*kWh)" gives
                // value "123.4" and unit "kWh".
                starindex = valstr.IndexOf('*');
                if (starindex >= 0)
                {
                    unitstr = valstr.Substring(starindex + 1);
                    valstr = valstr.Substring(0, starindex);
                }
                // A group with nothing before '(' continues the previous item, so its whole
                // "(...)" text is appended to the last value; with no item yet it starts one with
                // an empty identifier.
                if (distr.Length > 0 || m_value.Count == 0)
                {
                    m_data.Add(s);
                    m_di.Add(distr);
                    m_value.Add(valstr);
                    m_unit.Add(unitstr);
                }
                else
                {
                    // Only m_value is extended here; m_data keeps the text of the first group
                    // alone.
                    m_value[m_value.Count - 1] += s;
                }
                line = line.Substring(bkright + 1);
            }

        }
        /// <summary>
        /// 增加一个数据项到列表
        /// </summary>
        public void Add(string data)
        {
            // One Fill call can add several items to m_di, m_value and m_unit, and each gets a
            // flag in m_block.
            Fill(data);
            while (m_block.Count < m_data.Count)
                m_block.Add(false);
        }
        /// <summary>
        /// 增加一个数据块到列表
        /// </summary>
        public void AddBlock(string data)
        {
            // A block has no identifier, value or unit of its own: it adds empty ones, so indexes
            // into m_di, m_value and m_unit keep lining up with GetGroup.
            m_data.Add(data);
            m_block.Add(true);
            m_di.Add("");
            m_value.Add("");
            m_unit.Add("");
        }
        /// <summary>
        /// 获得指定位置的数据组字符串
        /// </summary>
        public string GetGroup(int index)
        {
            return m_data[index];
        }
        /// <summary>
        /// 获得指定位置的数据值字符串
        /// </summary>
        public string GetValue(int index)
        {
            return m_value[index];
        }
        /// <summary>
        /// 获得指定位置的数据标识符字符串
        /// </summary>
        public string GetDI(int index)
        {
            return m_di[index];
        }
        /// <summary>
        /// 获得指定位置的数据值的单位字符串
        /// </summary>
        public string GetUnit(int index)
        {
            return m_unit[index];
        }
        /// <summary>
        /// 清除全部的数据列表
        /// </summary>
        public void Clear()
        {
            m_data.Clear();
            m_block.Clear();
            m_di.Clear();
            m_value.Clear();
            m_unit.Clear();
        }
        /// <summary>
        /// 获得数据列表中的数据个数
        /// </summary>
        public int GetCount()
        {
            // Counts m_data, which includes blocks; GetDI, GetValue and GetUnit give empty strings
            // for blocks.
            return m_data.Count;
        }
    }
}
