/*
 * xUnit tests that run the plug-in's dialogs on the test thread against the database named in
 * MERCATOR_REPDATA. Each test first replaces every row of pieds_v through Invoices, then runs
 * BrowseTb or FormGrilleEdit inside Drive, and finally reads columns back with Values. The tests
 * share that table and the static Globals, so each sets both before relying on them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MercatorApi;
using MercatorUi;
using Xunit;

namespace MercatorCarpass.Tests
{
    /// <summary>The jobs through BrowseTb and FormGrilleEdit over the SQL Server stand-in; a timer plays the user.</summary>
    public class JobsTests
    {
        const string Chassis = "WVWZZZ1JZXW000001";
        static readonly string Database = Environment.GetEnvironmentVariable("MERCATOR_REPDATA");

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts on the real database and
        /// French, even after another test has changed either global.
        /// </summary>
        public JobsTests()
        {
            Globals.RepData = Database;
            Globals.Langue = "F";
        }

        [Fact]
        public void BothSteps_SecondQuerySeesWhatTheFirstSaved()
        {
            Invoices("1, 5000, '', '" + Chassis + "', '1000', '0'", "1, 6000, 'M1A', '" + Chassis + "', '2000', '0'");
            int sendingRows = 0;
            // Expected: the first form saves the new type and gives the single saved message, and
            // the second form then lists both invoices and marks them 3 when confirmed.
            var messages = Drive(() => new BrowseTb().show(1000),
                form => { Grid(form).Rows[0].Cells["type"].Value = "N1B"; Click(form, "buttonOk"); },
                form => { sendingRows = form.dtable.Rows.Count; Click(form, "buttonOk"); });

            Assert.Equal(new[] { Api.Iif_langue("F", 14) }, messages);
            Assert.Equal(2, sendingRows);
            Assert.Equal("N1B,M1A", Values("cp_type"));
            Assert.Equal("3,3", Values("cp_envoye"));
        }

        [Fact]
        public void Completion_WritesListedRowsBack()
        {
            Invoices("1, 5000, '', '" + Chassis + "', '1000', '0'",
                "1, 5000, 'M1A', '%" + Chassis + "XY', '1000', '2'",
                "1, 5000, 'M1A', 'VF1BB05CF2', '', '0'",
                "1, 5000, 'M1A', '" + Chassis + "', '1000', '0'",
                "1, 5000, '', '', '', '7'",
                "2, 5000, '', '', '', '0'");
            // The expected values put grid row 2 on invoice 3, set cp_envoye 1 on invoices 1 to 3
            // only, turn invoice 2's '%'-marked number into the plain Chassis, and leave invoice
            // 4, already complete, and invoices 5 and 6 as they were.
            var form = new FormGrilleEdit(0, "VERIF");
            Drive(() => form.ShowDialog(), f =>
            {
                Grid(f).Rows[0].Cells["type"].Value = "N1B";
                Grid(f).Rows[2].Cells["numchassis"].Value = Chassis;
                Grid(f).Rows[2].Cells["km"].Value = "750";
                Click(f, "buttonOk");
            });

            Assert.Equal(Api.Iif_langue("F", 14), form.ret);
            Assert.Equal("N1B,M1A,M1A,M1A,,", Values("cp_type"));
            Assert.Equal(string.Join(",", Chassis, Chassis, Chassis, Chassis, "", ""), Values("cp_chassis"));
            Assert.Equal("1000,1000,750,1000,,", Values("cp_km"));
            Assert.Equal("1,1,1,0,7,0", Values("cp_envoye"));
        }

        [Fact]
        public void Sending_MarksTickedAndUntickedRows()
        {
            Invoices("1, 5000, 'M1A', '" + Chassis + "', '1000', '0'",
                "1, 1000, 'M1A', '" + Chassis + "', '1000', '1'",
                "1, 999, 'M1A', '" + Chassis + "', '1000', '0'",
                "1, 5000, 'M1A', '" + Chassis + "', '1000', '7'",
                "1, 5000, 'M1A', '" + Chassis + "', '', '0'",
                "2, 5000, 'M1A', '" + Chassis + "', '1000', '0'");
            // Of the six invoices only the first two are expected in the list; the others differ
            // from the first by a total of 999, cp_envoye 7, an empty cp_km or type 2.
            var form = new FormGrilleEdit(1000, "MAJ");
            Assert.Equal(new object[] { true, true }, form.dtable.Rows.Cast<DataRow>().Select(r => r["X"]));
            Drive(() => form.ShowDialog(), f =>
            {
                Assert.IsType<DataGridViewCheckBoxColumn>(Grid(f).Columns["X"]);
                Grid(f).Rows[1].Cells["X"].Value = false;
                Click(f, "buttonOk");
            });

            // The ticked row ends at 3 and the unticked one at 2; unlisted invoices keep their
            // values.
            Assert.Equal("3,2,0,7,0,0", Values("cp_envoye"));
        }

        [Fact]
        public void Cancel_WritesNothing()
        {
            Invoices("1, 5000, '', '" + Chassis + "', '1000', '0'");
            Drive(() => new BrowseTb().show(0), f => { Grid(f).Rows[0].Cells["type"].Value = "N1B"; Click(f, "buttonCancel"); });

            Assert.Equal("", Values("cp_type"));
            Assert.Equal("0", Values("cp_envoye"));
        }

        [Fact]
        public void Failures_ReachStop()
        {
            // The test expects nothing to answer on port 1, so opening fails within the one-second
            // timeout; no grid may open, the two calls together give three messages, and form.ret
            // names the connection error.
            Globals.RepData = "Data Source=127.0.0.1,1;Connect Timeout=1";
            bool opened = false;
            FormGrilleEdit form = null;
            var messages = Drive(() => { new BrowseTb().show(0); form = new FormGrilleEdit(0, "VERIF"); },
                f => { opened = true; Click(f, "buttonCancel"); });
            Assert.False(opened);
            Assert.Equal(3, messages.Count);
            Assert.Null(form.dtable);
            Assert.Equal("Erreur lors de la connexion à la db!", form.ret);

            Globals.RepData = Database;
            Invoices("1, 5000, '', '" + Chassis + "', '1000', '0'");
            // PostgreSQL's rename syntax, since statements reach PostgreSQL; hiding devises makes
            // loading fail with a message naming it.
            Exec("ALTER TABLE devises RENAME TO devises_off");
            // The finally restores the table even when Drive throws, because the other tests read
            // it.
            try
            {
                messages = Drive(() => form = new FormGrilleEdit(0, "VERIF"));
            }
            finally
            {
                Exec("ALTER TABLE devises_off RENAME TO devises");
            }
            Assert.Contains("devises", Assert.Single(messages));
            Assert.Equal("Erreur lors du chargement des données!", form.ret);
            form.Dispose();
            // The private oConn field is read to check that Dispose closes the connection even
            // after a failed load.
            var connection = (MercatorUi.Outils.MercatorSqlConnection)typeof(FormGrilleEdit).GetField("oConn", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            Assert.Equal(ConnectionState.Closed, connection.Connection.State);

            form = new FormGrilleEdit(0, "VERIF");
            bool stillOpen = false;
            messages = Drive(() => form.ShowDialog(),
                f => { Grid(f).Rows[0].Cells["numchassis"].Value = Chassis + "12345678"; Click(f, "buttonOk"); },
                f => { stillOpen = f.Visible; Click(f, "buttonCancel"); });
            Assert.Contains("too long", Assert.Single(messages));
            Assert.True(stillOpen);
            Assert.Equal("Erreur lors de la mise à jour des données !", form.ret);
            Assert.Equal("0", Values("cp_envoye"));
        }

        [Fact]
        public void Layout_FollowsLanguageAndHidesKeys()
        {
            Invoices("1, 5000, 'M1A', '" + Chassis + "', '', '0'", "1, 5000, 'M1A', '" + Chassis + "', '1000', '0'");
            Globals.Langue = "E";
            foreach (var action in new[] { "VERIF", "MAJ" })
            {
                var form = new FormGrilleEdit(0, action);
                Drive(() => form.ShowDialog(), f =>
                {
                    var grid = Grid(f);
                    var visible = grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).ToList();
                    Assert.Equal(action == "VERIF" ? "Mercator CarPass - Data to fill in" : "Mercator CarPass - Data to be sent", f.Text);
                    Assert.Equal(action == "VERIF" ? "Daybook" : "X", visible[0].HeaderText);
                    Assert.Equal(action == "VERIF" ? new[] { "type", "numchassis", "km" } : new[] { "X" },
                        visible.Where(c => !c.ReadOnly).Select(c => c.Name));
                    Assert.DoesNotContain(visible, c => c.Name == "id" || c.Name == "cp_envoye");

                    var ok = (Button)f.Controls.Find("buttonOk", true)[0];
                    Assert.Equal(new[] { "Save", "Cancel" }, new[] { ok.Text, f.Controls.Find("buttonCancel", true)[0].Text });
                    int width = grid.Columns.Cast<DataGridViewColumn>().Skip(1).Sum(c => c.Width);
                    // Expected width: the columns after the first, capped at screen width minus
                    // 65, plus 50, less 130 for MAJ; with 600 pixels of columns on a 1920 screen
                    // that is 650 or 520, putting OK at 330 or 265.
                    Assert.Equal(Math.Min(width, Screen.PrimaryScreen.Bounds.Width - 65) + 50 - (action == "MAJ" ? 130 : 0), f.Width);
                    Assert.Equal(f.Width / 2 + 5, ok.Left);
                    Click(f, "buttonCancel");
                });
            }
        }

        /// <summary>Runs body while a timer acts as the user: each FormGrilleEdit on top gets the next step,
        /// and each message box is read and closed. Returns the messages.</summary>
        static List<string> Drive(Action body, params Action<FormGrilleEdit>[] steps)
        {
            var messages = new List<string>();
            int next = 0;
            // A Windows Forms timer ticks through this thread's message loop, so steps only run
            // while body is inside ShowDialog or a message box.
            var timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // The last visible open form counts as the top one; a FormGrilleEdit with steps
                // left gets the next step, and any other form is read as a message box through its
                // msgbox_text field and closed.
                var top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                var form = top as FormGrilleEdit;
                if (form != null && next < steps.Length)
                {
                    var step = steps[next++];
                    // BeginInvoke runs the step after this tick returns, and next has already
                    // moved on, so a later tick cannot repeat it.
                    form.BeginInvoke(new Action(() => step(form)));
                }
                else if (top != null && form == null)
                {
                    messages.Add((string)top.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(top));
                    top.Close();
                }
            };
            timer.Start();
            try { body(); }
            finally { timer.Dispose(); }
            return messages;
        }

        static DataGridView Grid(Form form) => (DataGridView)form.Controls.Find("dataGridView1", true)[0];

        static void Click(Form form, string button) => ((Button)form.Controls.Find(button, true)[0]).PerformClick();

        /// <summary>Replaces the invoices; each row gives type, total, cp_type, cp_chassis, cp_km and cp_envoye.</summary>
        static void Invoices(params string[] rows)
        {
            // Ids start at 1 in argument order, the order Values returns; piece numbers start at
            // 101, and journal, customer and currency are fixed.
            Exec("DELETE FROM pieds_v; INSERT INTO pieds_v (id, journal, piece, date, id_cli, id_dev, type, tot_ttc_fb, cp_type, cp_chassis, cp_km, cp_envoye) VALUES "
                + string.Join(", ", rows.Select((r, i) => "(" + (i + 1) + ", 'VEN', " + (101 + i) + ", '2026-11-03', 'C001', 1, " + r + ")")));
        }

        static void Exec(string sql)
        {
            using (var connection = new SqlConnection(Database))
            {
                connection.Open();
                new SqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        /// <summary>One column of every invoice in id order, trimmed and joined by commas.</summary>
        static string Values(string column)
        {
            var table = new DataTable();
            new SqlDataAdapter("SELECT " + column + " FROM pieds_v ORDER BY id", Database).Fill(table);
            // DBNull.ToString gives an empty string, so NULL and empty columns both show as
            // nothing between commas.
            return string.Join(",", table.Rows.Cast<DataRow>().Select(r => r[0].ToString().Trim()));
        }
    }
}
