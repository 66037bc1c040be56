/*
 * Stand-in for the layout part of the Fennotor.Interop.UniV3 library (outside code). A layout is
 * a named table of text kept in uniadmin..adm_Layout: its Content holds one line a row, cells
 * parted by '|', and the first line names the columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennotor.Common.Utils.ObjectExtensions;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Interop.UniV3.Layouts
{
    public class UniLayout
    {
        CText Text;

        /// <summary>
        /// Layout names are unique in the stand-in's store, so the type and the client and user
        /// scope are not looked at.
        /// </summary>
        public static UniLayout Load(IUniClientConnection connection, string name, string layoutType = "", int clientRef = -1, int userRef = -1)
        {
            string content = connection.GetSQL<string>("SELECT Content FROM uniadmin..adm_Layout WHERE Name = @1", name);
            if (content == null)
                throw new ArgumentException("Layout '" + name + "' not found.");
            var lines = content.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).Select(l => l.Split('|')).ToList();
            return new UniLayout { Text = new CText(lines[0], lines) };
        }

        /// <summary>One T a row; columns go to the properties of the same name.</summary>
        public IEnumerable<T> ToObject<T>() where T : new()
        {
            for (int row = 2; row <= Text.RowCount; row++)
            {
                var item = new T();
                foreach (var property in typeof(T).GetProperties())
                {
                    string text = Text[property.Name, row];
                    property.SetValue(item, text.Length == 0 && property.PropertyType != typeof(string) ? null : text.To(property.PropertyType), null);
                }
                yield return item;
            }
        }

        /// <summary>With header, row 1 holds the column names and the layout's rows follow.</summary>
        public CText ToCText(bool header)
        {
            return header ? Text : new CText(Text.Columns, Text.Rows.Skip(1).ToList());
        }
    }

    public class CText
    {
        internal readonly string[] Columns;
        internal readonly List<string[]> Rows;

        public CText(string[] columns, List<string[]> rows)
        {
            Columns = columns;
            Rows = rows;
        }

        public int RowCount { get { return Rows.Count; } }

        /// <summary>The cell of the column in row 1..RowCount; "" when it is empty.</summary>
        public string this[string column, int row]
        {
            get
            {
                string[] cells = Rows[row - 1];
                int index = Array.IndexOf(Columns, column);
                return index >= 0 && index < cells.Length ? cells[index] : "";
            }
        }
    }
}
