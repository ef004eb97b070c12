/*
 * Shows invoice rows from Pieds_V in an editable grid and writes the user's changes back, in one
 * of two modes chosen by the action string. The constructor opens the connection, picks the
 * "VERIF" or "MAJ" query and fills dtable, so the caller can check the rows before any window
 * appears. GrilleEdit_Load binds the table, locks and hides columns and sizes the window.
 * buttonOk_Click then runs one UPDATE per row on the same open connection. The connection lives
 * from construction until FormClosing or Dispose closes it, and ret carries any message back to
 * the caller once the dialog ends.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;
using MercatorUi.BoutonsPro;
using MercatorUi;
using MercatorUi.Outils;
using MercatorApi;
using MercatorUi._BaseClasses;
using MercatorCarpass.Properties;

namespace MercatorCarpass
{
    class FormGrilleEdit : BaseForm
    {
        private IContainer components;
        private BleuPro bleuPro1;
        private MercatorDataGridView dataGridView1;
        private ButtonXPro buttonOk;
        private ButtonXPro buttonCancel;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // A form that is never shown never reaches FormClosing, so its connection closes here.
            if (disposing && oConn.Connection != null)
            {
                oConn.Connection.Close();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Filled by the constructor. It stays null when the connection fails, and BrowseTb reads
        /// it to decide whether to show the form at all.
        /// </summary>
        internal DataTable dtable;
        private SqlCommand oCommand;
        private SqlDataAdapter da;
        private MercatorSqlConnection oConn;
        /// <summary>
        /// Empty unless something must be reported. The constructor, Load and buttonOk_Click put an
        /// error text or the success text here, and BrowseTb passes any non-empty value to
        /// Api.Stop.
        /// </summary>
        public string ret;
        /// <summary>
        /// Holds "VERIF" or "MAJ"; the query, the column setup and the update each branch on it.
        /// </summary>
        private string action;
        /// <summary>
        /// Used only by the MAJ query as the lowest Tot_TTC_FB. Being a short, its ToString() gives
        /// only digits and an optional minus sign.
        /// </summary>
        private short montant_min;
        private string reqsql;

        private void InitializeComponent()
        {
            this.bleuPro1 = new MercatorUi.BoutonsPro.BleuPro();
            this.buttonCancel = new MercatorUi.BoutonsPro.ButtonXPro();
            this.buttonOk = new MercatorUi.BoutonsPro.ButtonXPro();
            this.dataGridView1 = new MercatorUi._BaseClasses.MercatorDataGridView();
            this.bleuPro1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.SuspendLayout();
            // 
            // bleuPro1
            // 
            this.bleuPro1.Controls.Add(this.buttonCancel);
            this.bleuPro1.Controls.Add(this.buttonOk);
            this.bleuPro1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.bleuPro1.Location = new System.Drawing.Point(0, 237);
            this.bleuPro1.Name = "bleuPro1";
            this.bleuPro1.PrefUserName = null;
            this.bleuPro1.Size = new System.Drawing.Size(292, 58);
            this.bleuPro1.TabIndex = 0;
            // 
            // buttonCancel
            // 
            this.buttonCancel.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonCancel.Image = global::MercatorCarpass.Properties.Resources.cancelclose32;
            this.buttonCancel.Location = new System.Drawing.Point(18, 5);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(120, 48);
            this.buttonCancel.SubItemsExpandWidth = 16;
            this.buttonCancel.TabIndex = 1;
            this.buttonCancel.Text = "Annuler";
            this.buttonCancel.TextE = "Cancel";
            this.buttonCancel.TextN = "Annuleren";
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // buttonOk
            // 
            this.buttonOk.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            this.buttonOk.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonOk.Image = global::MercatorCarpass.Properties.Resources.saveclose32;
            this.buttonOk.Location = new System.Drawing.Point(158, 5);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Size = new System.Drawing.Size(120, 48);
            this.buttonOk.SubItemsExpandWidth = 16;
            this.buttonOk.TabIndex = 2;
            this.buttonOk.Text = "Enregistrer";
            this.buttonOk.TextE = "Save";
            this.buttonOk.TextN = "Bewaren";
            this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
            // 
            // dataGridView1
            // 
            this.dataGridView1.BackgroundColor = System.Drawing.Color.White;
            this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridView1.ForceIntegerFormat = new string[] { "type", "km" };
            this.dataGridView1.Location = new System.Drawing.Point(0, 0);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.Size = new System.Drawing.Size(292, 237);
            this.dataGridView1.TabIndex = 0;
            // 
            // FormGrilleEdit
            // 
            this.AcceptButton = this.buttonOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(292, 295);
            this.Controls.Add(this.dataGridView1);
            this.Controls.Add(this.bleuPro1);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(300, 200);
            this.Name = "FormGrilleEdit";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "GrilleEdit";
            this.Load += new System.EventHandler(this.GrilleEdit_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.GrilleEdit_FormClosing);
            this.Resize += new System.EventHandler(this.GrilleEdit_Resize);
            this.bleuPro1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Does all the loading before the form is shown, so the caller can inspect dtable without
        /// opening a window.
        /// </summary>
        public FormGrilleEdit(short le_montmin, string le_action)
        {
            InitializeComponent();
            ret = "";
            action = le_action;
            montant_min = le_montmin;
            this.Text = "Mercator CarPass";
            // Api.Iif_langue picks one of the four texts by Globals.Langue and appends it to the
            // title.
            if (action == "VERIF")
            {
                this.Text += Api.Iif_langue(Globals.Langue, " - Zu vervollständigende Angaben", " - Data to fill in", " - Data in te vullen", " - Données à compléter");
            }
            if (action == "MAJ")
            {
                this.Text += Api.Iif_langue(Globals.Langue, " - Zu versendende Angaben", " - Data to be sent", " - Data op te sturen", " - Données à envoyer");
            }
            this.CenterToScreen();
            KeyPreview = true;
            // Opened once here and reused by every UPDATE in buttonOk_Click; nothing reopens it
            // after a close.
            oConn = new MercatorSqlConnection(MercatorUi.Globals.RepData);
            // On failure the constructor returns before dtable is created, so dtable stays null
            // and the caller skips the dialog.
            if (oConn.Connection == null)
            {
                Api.Stop(oConn.LastError);
                ret = "Erreur lors de la connexion à la db!";
                return;
            }
            // Picks invoices (Type = 1) not yet past status '7' that miss a type, a 17-character
            // chassis or a km value. The chassis is cast to Char(20) so the grid column can take
            // up to 20 characters; buttonOk_Click trims entries longer than 17.
            if (action == "VERIF") {
                reqsql =
                    "SELECT Pieds_V.Journal, Pieds_V.Piece, Pieds_V.Date, Cli.C_Id AS Cli, Cli.C_Nom AS Nom, " +
                    "  Pieds_V.Tot_TTC_FB AS 'Mt TTC', Devises.Nom AS Devise, " +
                    "   Pieds_V.CP_Type AS Type, CAST(Pieds_V.CP_Chassis AS Char(20)) AS NumChassis, Pieds_v.CP_Km AS Km, Pieds_V.Id " +
                    "FROM Pieds_V " +
                    "  INNER JOIN Cli ON Cli.C_Id = Pieds_v.Id_Cli " +
                    "  INNER JOIN Devises ON Devises.Id = Pieds_v.Id_Dev" +
                    " WHERE Pieds_V.Type = 1 AND LTRIM(RTRIM(Pieds_V.CP_Envoye)) < '7' " +
                    "      AND (RTRIM(LTRIM(Pieds_V.CP_Type)) = '' OR LEN(RTRIM(LTRIM(Pieds_v.CP_Chassis))) <> 17 OR RTRIM(LTRIM(Pieds_v.CP_Km)) = '')" +
                    " ORDER BY Pieds_V.Journal, Pieds_V.Piece";
            }
            // Picks only complete invoices: a 3-character type, a 17-character chassis, a km value
            // and a total at or above montant_min. DISTINCT and the constant X column start every
            // row ticked for sending.
            if (action == "MAJ") {
                reqsql =
                    "SELECT DISTINCT CAST(1 AS BIT) AS 'X', Pieds_V.Journal, Pieds_V.Piece, Pieds_V.Date, Cli.C_Id AS Cli, Cli.C_Nom AS Nom,   " +
                    "Pieds_V.Tot_TTC_FB AS 'Mt TTC', Devises.Nom AS Devise, " +
                    "   Pieds_V.CP_Type AS Type, Pieds_V.CP_Chassis AS NumChassis, Pieds_v.CP_Km AS Km, " +
                    "   Pieds_V.Id, Pieds_V.cp_Envoye  " +
                    "FROM Pieds_V " +
                    "  INNER JOIN Cli ON Cli.C_Id = Pieds_v.Id_Cli " +
                    "  INNER JOIN Devises ON Devises.Id = Pieds_v.Id_Dev" +
                    "  WHERE Pieds_V.Type = 1 AND LTRIM(RTRIM(Pieds_V.CP_Envoye)) < '7' " +
                    "      AND LEN(RTRIM(LTRIM(Pieds_V.CP_Type))) = 3" +
                    " AND LEN(RTRIM(LTRIM(Pieds_v.CP_Chassis))) = 17 AND RTRIM(LTRIM(Pieds_v.CP_Km)) <> ''" +
                    "       AND (Pieds_V.Tot_TTC_FB >= " + montant_min.ToString() + ")" +
                    "  ORDER BY Pieds_V.Journal, Pieds_V.Piece";
            }
            oCommand = new SqlCommand(reqsql, oConn.Connection);
            dtable = new DataTable();
            try
            {
                da = new SqlDataAdapter(oCommand);
                // Fill runs on the already open connection and leaves it open for the later
                // updates. On a SqlException, ret gets the error text and construction ends; the
                // caller's row check then decides whether the form still shows.
                da.Fill(dtable);
            }
            catch (SqlException exc)
            {
                Api.Stop(exc.Message);
                ret = "Erreur lors du chargement des données!";
                return;
            }
        }

        /// <summary>
        /// Runs when ShowDialog first shows the form, after the constructor has filled dtable.
        /// </summary>
        private void GrilleEdit_Load(object sender, EventArgs e)
        {
            try
            {
                dataGridView1.DataSource = dtable;
            }
            catch (System.Exception exc)
            {
                Api.Stop(exc.Message);
                ret = "Erreur lors de l'association de la datatable à la grille!";
                return;
            }
            // With no rows, ret gets a message and all the column setup and sizing below is
            // skipped.
            if (dataGridView1.RowCount == 0)
            {
                ret = " Pas de données !";
                return;
            }
            // Each step below is wrapped on its own. A failure is reported with its numbered tag
            // through Api.Stop, and Load goes on with the next step.
            try { dataGridView1.AllowUserToAddRows = false; }
            catch (System.Exception exc) { Api.Stop("MercatorCarpass - 1  : " + exc.Message); }
            try { dataGridView1.AllowUserToDeleteRows = false; }
            catch (System.Exception exc) { Api.Stop("MercatorCarpass - 2  : " + exc.Message); }

            // Column lookups by name ignore case, so "id" matches the Id alias and "mt ttc"
            // matches 'Mt TTC'. Id stays in the table because buttonOk_Click uses it in every
            // WHERE clause.
            try { dataGridView1.Columns["id"].Visible = false; }
            catch (System.Exception exc) { Api.Stop("MercatorCarpass - 3  : " + exc.Message); }
         
            try
            {
                // In VERIF only type, numchassis and km stay editable; these are the values
                // buttonOk_Click writes back.
                if (action == "VERIF")
                {
                    dataGridView1.Columns["journal"].ReadOnly = true;
                    dataGridView1.Columns["piece"].ReadOnly = true;
                    dataGridView1.Columns["date"].ReadOnly = true;
                    dataGridView1.Columns["cli"].ReadOnly = true;
                    dataGridView1.Columns["nom"].ReadOnly = true;
                    dataGridView1.Columns["mt ttc"].ReadOnly = true;
                    dataGridView1.Columns["devise"].ReadOnly = true;
                    dataGridView1.Columns["journal"].HeaderText = Api.Iif_langue(Globals.Langue, "Buchungszeitung", "Daybook", "Journaal", "Journal");
                    dataGridView1.Columns["piece"].HeaderText = Api.Iif_langue(Globals.Langue, "Dok.", "Doc. No", "Doc. nr", "Pièce");
                    dataGridView1.Columns["date"].HeaderText = Api.Iif_langue(Globals.Langue, "Datum", "Date", "Datum", "Date");
                    dataGridView1.Columns["cli"].HeaderText = Api.Iif_langue(Globals.Langue, "Kunde", "Cust.", "Klant", "Client");
                    dataGridView1.Columns["nom"].HeaderText = Api.Iif_langue(Globals.Langue, "Name", "Name", "Naam", "Nom");
                    dataGridView1.Columns["Mt ttc"].HeaderText = Api.Iif_langue(Globals.Langue, "Tot. inkl. MwSt", "Tot. tax incl.", "Tot. BTW i.", "Tot TTC");
                    dataGridView1.Columns["devise"].HeaderText = " ";
                    dataGridView1.Columns["type"].HeaderText = Api.Iif_langue(Globals.Langue, "Type", "Type", "Type", "Type");
                    dataGridView1.Columns["numchassis"].HeaderText = Api.Iif_langue(Globals.Langue, "Fahrgestell-Nr", "Chassis nbr", "Wagenstelnr", "N° chassis");
                    dataGridView1.Columns["km"].HeaderText =  "Km";
                }
            }
            catch (System.Exception exc) { Api.Stop("MercatorCarpass - 4  : " + exc.Message); }
            
            try
            {
                // In MAJ every data column is locked and cp_envoye is hidden, which leaves the X
                // tick box as the only column the user can change.
                if (action == "MAJ")
                {
                    dataGridView1.Columns["cp_envoye"].Visible = false;
                    dataGridView1.Columns["journal"].ReadOnly = true;
                    dataGridView1.Columns["piece"].ReadOnly = true;
                    dataGridView1.Columns["date"].ReadOnly = true;
                    dataGridView1.Columns["cli"].ReadOnly = true;
                    dataGridView1.Columns["nom"].ReadOnly = true;
                    dataGridView1.Columns["mt ttc"].ReadOnly = true;
                    dataGridView1.Columns["devise"].ReadOnly = true;
                    dataGridView1.Columns["type"].ReadOnly = true;
                    dataGridView1.Columns["numchassis"].ReadOnly = true;
                    dataGridView1.Columns["km"].ReadOnly = true;
                    dataGridView1.Columns["journal"].HeaderText = Api.Iif_langue(Globals.Langue, "Buchungszeitung", "Daybook", "Journaal", "Journal");
                    dataGridView1.Columns["piece"].HeaderText = Api.Iif_langue(Globals.Langue, "Dok.", "Doc. No", "Doc. nr", "Pièce");
                    dataGridView1.Columns["date"].HeaderText = Api.Iif_langue(Globals.Langue, "Datum", "Date", "Datum", "Date");
                    dataGridView1.Columns["cli"].HeaderText = Api.Iif_langue(Globals.Langue, "Kunde", "Cust.", "Klant", "Client");
                    dataGridView1.Columns["nom"].HeaderText = Api.Iif_langue(Globals.Langue, "Name", "Name", "Naam", "Nom");
                    dataGridView1.Columns["Mt ttc"].HeaderText = Api.Iif_langue(Globals.Langue, "Tot. inkl. MwSt", "Tot. tax incl.", "Tot. BTW i.", "Tot TTC");
                    dataGridView1.Columns["devise"].HeaderText = " ";
                    dataGridView1.Columns["type"].HeaderText = Api.Iif_langue(Globals.Langue, "Type", "Type", "Type", "Type");
                    dataGridView1.Columns["numchassis"].HeaderText = Api.Iif_langue(Globals.Langue, "Fahrgestell-Nr", "Chassis nbr", "Wagenstelnr", "N° chassis");
                    dataGridView1.Columns["km"].HeaderText =  "Km";
                }
            }
            catch (System.Exception exc) { Api.Stop("MercatorCarpass - 5  : " + exc.Message); }
            dataGridView1.AutoResizeColumns();
            // Adds the widths of columns 1 to ColumnCount-1. Because i is raised before each read,
            // index 0 is never added.
            int i = 0;
            int w_col = 0;
            while (i < dataGridView1.ColumnCount-1)
            {
                i++;
                w_col += dataGridView1.Columns[i].Width;
            }
            // Caps the total at the screen width less 65, then adds 50. Example: columns totalling
            // 900 on a 1920-pixel screen give Width 950; on an 800-pixel screen the cap of 735
            // gives 785.
            w_col = Math.Min(w_col, Screen.PrimaryScreen.Bounds.Width - 65);
            Width = w_col + 55-5;

            try
            {
                if (action == "MAJ")
                {
                    // MAJ forms end 130 pixels narrower than the computed width.
                    Width -= 130;
                }
            }
            catch (System.Exception exc) { ret = "Erreur (GrilleEdit_Load) !"; Api.Stop("MercatorCarpass - 6  : " + exc.Message); }
            // Centres again because the width has just changed.
            this.CenterToScreen();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            // Closes without any UPDATE, so nothing is written and ret keeps whatever it already
            // held.
            Close();
        }

        private void buttonOk_Click(object sender, EventArgs e)
        {
            string reqsql;
            string chassis;

            // VERIF writes every row of dtable back, edited or not, and marks each one with
            // cp_envoye '1'.
            if (action == "VERIF")
            {
                foreach (DataRow dtrow in dtable.Rows)
                {
                    // A chassis longer than 17 characters that starts with '%' is cut to the 17
                    // characters after the '%'. Example: '%' followed by 18 characters keeps
                    // characters 2 to 18. Any other value is written trimmed, whatever its length.
                    chassis = dtrow["numchassis"].ToString().Trim();
                    if((chassis.Length > 17) && (chassis.Substring(0, 1) == "%"))
                    {
                        chassis = chassis.Substring(1, 17);
                    }
                    reqsql = "update pieds_v set cp_km = @km,";
                    reqsql = reqsql +  " cp_type = @type,";
                    reqsql = reqsql + " cp_chassis = @chassis,";
                    reqsql = reqsql + " cp_envoye = '1' ";
                    reqsql = reqsql + " where id = @id";
                    reqsql = reqsql + " AND journal = @journal";
                    reqsql = reqsql + " AND piece = @piece";
                    // id, journal and piece together pick the row to update. All values go in as
                    // string parameters, so grid text is never pasted into the SQL.
                    oCommand = new SqlCommand(reqsql, oConn.Connection);
                    oCommand.Parameters.AddWithValue("@km", dtrow["km"].ToString());
                    oCommand.Parameters.AddWithValue("@type", dtrow["type"].ToString());
                    oCommand.Parameters.AddWithValue("@chassis", chassis);
                    oCommand.Parameters.AddWithValue("@id", dtrow["id"].ToString());
                    oCommand.Parameters.AddWithValue("@journal", dtrow["journal"].ToString());
                    oCommand.Parameters.AddWithValue("@piece", dtrow["piece"].ToString());

                    try
                    {
                        oCommand.ExecuteNonQuery();
                    }
                    catch (SqlException exc)
                    {
                        Api.Stop(exc.Message);
                        ret = "Erreur lors de la mise à jour des données !";
                        // A failing row stops the loop and leaves the form open. Rows already
                        // updated stay written, since no transaction wraps the loop.
                        return;
                    }
                    // Set after each successful row, so ret is non-empty once any row is saved,
                    // and BrowseTb then shows it.
                    ret = Api.Iif_langue(Globals.Langue, 14);
                }
            }

            if (action == "MAJ")
            {
                foreach (DataRow dtrow in dtable.Rows)
                {
                    // Ticked rows get cp_envoye '3' and unticked ones '2'. Both compare below '7',
                    // so the rows can still appear in a later VERIF or MAJ query.
                    reqsql = "update pieds_v set cp_envoye = '2'";
                    // The X cell starts true from the query's CAST(1 AS BIT) and holds whatever
                    // the user left in the tick box.
                    if (Convert.ToBoolean(dtrow["X"]))
                    {
                        reqsql = "update pieds_v set cp_envoye = '3'";
                    }
                    reqsql = reqsql + " where id = @id";
                    reqsql = reqsql + " AND journal = @journal";
                    reqsql = reqsql + " AND piece = @piece";
                    oCommand = new SqlCommand(reqsql, oConn.Connection);
                    oCommand.Parameters.AddWithValue("@id", dtrow["id"].ToString());
                    oCommand.Parameters.AddWithValue("@journal", dtrow["journal"].ToString());
                    oCommand.Parameters.AddWithValue("@piece", dtrow["piece"].ToString());

                    try
                    {
                        oCommand.ExecuteNonQuery();
                    }
                    catch (SqlException exc)
                    {
                        Api.Stop(exc.Message);
                        ret = "Erreur lors de la mise à jour des données !";
                        return;
                    }
                }
            }

            // Reached only when every row succeeded; closing fires FormClosing, which closes the
            // connection.
            Close();
        }

        private void GrilleEdit_FormClosing(object sender, FormClosingEventArgs e)
        {
           try
            {
                // Closes the shared connection whichever way the form closes. Any error here is
                // only reported, and the close goes ahead.
                oConn.Connection.Close();
            }
            catch (System.Exception exc)
            {
                Api.Stop("MercatorCarpass - 7  : " + exc.Message);
            }
        }


        private void GrilleEdit_Resize(object sender, EventArgs e)
        {
            // Keeps the two buttons centred with a 10-pixel gap between them. Example: Width 300
            // and 120-wide buttons put Cancel at 25 and Ok at 155.
            buttonCancel.Left = Width / 2 - buttonCancel.Width - 5;
            buttonOk.Left = Width / 2 + 5;
        }

    }
}
