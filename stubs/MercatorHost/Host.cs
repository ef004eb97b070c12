// Stand-in for the host ERP that loads the plug-in: only the classes and members that src/ uses.
using System;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace MercatorUi
{
    public static class Globals
    {
        /// <summary>The user's language: "D" (German), "E" (English), "N" (Dutch) or "F" (French).</summary>
        public static string Langue = "F";
        /// <summary>The connection string of the host's database.</summary>
        public static string RepData;
    }
}

namespace MercatorUi._BaseClasses
{
    public class BaseForm : Form
    {
    }

    public class MercatorDataGridView : DataGridView
    {
        /// <summary>Names of the columns whose numbers show without decimals.</summary>
        public string[] ForceIntegerFormat { get; set; }

        /// <summary>The columns, found by name without regard to case as on .NET (Mono's lookup is case-sensitive).</summary>
        public new ColumnsByName Columns
        {
            get { return new ColumnsByName(base.Columns); }
        }

        public class ColumnsByName
        {
            private readonly DataGridViewColumnCollection columns;

            public ColumnsByName(DataGridViewColumnCollection columns)
            {
                this.columns = columns;
            }

            public DataGridViewColumn this[int index]
            {
                get { return columns[index]; }
            }

            public DataGridViewColumn this[string name]
            {
                get
                {
                    foreach (DataGridViewColumn column in columns)
                        if (string.Equals(column.Name, name, StringComparison.OrdinalIgnoreCase))
                            return column;
                    return null;
                }
            }
        }
    }
}

namespace MercatorUi.BoutonsPro
{
    public class BleuPro : Panel
    {
        public string PrefUserName { get; set; }
    }

    public class ButtonXPro : Button
    {
        public int SubItemsExpandWidth { get; set; }
        /// <summary>English caption.</summary>
        public string TextE { get; set; }
        /// <summary>Dutch caption.</summary>
        public string TextN { get; set; }

        protected override void OnCreateControl()
        {
            Text = MercatorApi.Api.Iif_langue(Globals.Langue, Text, TextE, TextN, Text);
            base.OnCreateControl();
        }
    }
}

namespace MercatorUi.Outils
{
    public class MercatorSqlConnection
    {
        /// <summary>The open connection, or null when opening failed.</summary>
        public SqlConnection Connection;
        public string LastError;

        public MercatorSqlConnection(string connectionString)
        {
            try
            {
                Connection = new SqlConnection(connectionString);
                Connection.Open();
            }
            catch (Exception exc)
            {
                Connection = null;
                LastError = exc.Message;
            }
        }
    }
}

namespace MercatorApi
{
    public static class Api
    {
        public static void Stop(string text)
        {
            MessageBox.Show(text, "Mercator", MessageBoxButtons.OK, MessageBoxIcon.Stop);
        }

        public static string Iif_langue(string langue, string de, string en, string nl, string fr)
        {
            return langue == "D" ? de : langue == "E" ? en : langue == "N" ? nl : fr;
        }

        /// <summary>The host's numbered messages; only number 14 (saved) is used.</summary>
        public static string Iif_langue(string langue, int number)
        {
            return number == 14 ? Iif_langue(langue, "Die Daten wurden gespeichert.", "The data has been saved.", "De gegevens zijn bewaard.", "Les données ont été enregistrées.") : "";
        }
    }
}
