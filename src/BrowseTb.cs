namespace MercatorCarpass
{
    /// <summary>
    /// Runs the completion step and then the sending step. The second query runs after the first
    /// dialog has closed, so rows completed in the first step can already show up in the second.
    /// </summary>
    public class BrowseTb
    {
        public void show(short montant_min)
        {
            FormGrilleEdit frmEdit;

            string ret;
            // A null or empty table means there is nothing to show or the load failed; no dialog
            // opens and ret is not shown. The form is disposed either way, which closes its
            // connection.
            using (frmEdit = new FormGrilleEdit(montant_min, "VERIF"))
            {
                if (frmEdit.dtable != null && frmEdit.dtable.Rows.Count > 0)
                {
                    frmEdit.ShowDialog();
                    ret = frmEdit.ret;
                    frmEdit.Dispose();
                    if (ret != "")
                    {
                        MercatorApi.Api.Stop(ret);
                    }
                }
            }
            using (frmEdit = new FormGrilleEdit(montant_min, "MAJ"))
            {
                if (frmEdit.dtable != null && frmEdit.dtable.Rows.Count > 0)
                {
                    frmEdit.ShowDialog();
                    string ret2 = frmEdit.ret;
                    frmEdit.Dispose();
                    if (ret2 != "")
                    {
                        MercatorApi.Api.Stop(ret2);
                    }
                }
            }
        }
    }
}
