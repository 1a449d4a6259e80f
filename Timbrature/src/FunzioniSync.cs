/*
 * Moves rows between the local SQLite store and a web-service record format, in both directions.
 * SincronizzaTabella replaces a whole local table with downloaded WsData records and can report
 * progress on the UI thread. getRecordsDaSincronizzare goes the other way: it collects the rows of
 * one named table flagged IsDirty=1 and converts them to WsData for upload. The two are linked by
 * the IsDirty flag: rows written by the download are stored clean, so the upload query skips them
 * until they are marked dirty again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Exceptions;
using SQLite;
using Timbrature.Models;
using Xamarin.Forms;

namespace Timbrature
{
    public class FunzioniSync
    {
        public static string SincronizzaTabella(string table, SQLiteConnection conn, List<WsData> records, ProgressBar progress = null)
        {
            var cont = 0;
            // The mapping comes from the runtime type of a sample record for the table name, so
            // DeleteAll can clear the right table without a generic type argument.
            var mapping = new TableMapping(GenericTable.GetIstanzaRecord(table).GetType());
            // Every existing row is deleted before inserting, so local rows absent from records
            // are lost; an empty list leaves the table empty.
            conn.DeleteAll(mapping);
            foreach (WsData record in records)
            {
                // The lambda runs later on the main thread, so it must capture this per-iteration
                // copy rather than cont, which may already have advanced.
                var contCorrente = cont;
                GenericTable gt = GenericTable.FromWsData(record, table);
                // Downloaded rows are marked clean and live so that getRecordsDaSincronizzare does
                // not send them back.
                gt.IsDirty = false;
                gt.IsTombstone = false;
                conn.InsertOrReplace(gt);

                if(progress != null)
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // cont is copied before it is incremented. With 4 records the bar shows 0,
                        // 0.25, 0.5 and 0.75.
                        progress.Progress = (double) contCorrente / records.Count;
                    });
                cont++;
            }
            // The result is always an empty string.
            return "";
        }

        /// <summary>
        /// The table name is matched against each model's NOME_TABELLA, and a name that matches
        /// none yields an empty list.
        /// </summary>
        public static async Task<List<WsData>> getRecordsDaSincronizzare(string tabella)
        {
            List<WsData> listaUploadRecord = new List<WsData>();
            
            if (tabella == Models.Timbrature.NOME_TABELLA)
            {
                // Each branch reads rows as its own model type so that ToWsData receives a
                // concrete record for that table.
                var records = await App.Database.GetRecords<Models.Timbrature>("Select * from " + tabella + " where IsDirty=1");
                foreach (Models.Timbrature record in records)
                {
                    listaUploadRecord.Add(GenericTable.ToWsData(record, tabella));
                }
            }

            if (tabella == VarchiAccesso.NOME_TABELLA)
            {
                var records = await App.Database.GetRecords<VarchiAccesso>("Select * from " + tabella + " where IsDirty=1");
                foreach (VarchiAccesso record in records)
                {
                    listaUploadRecord.Add(GenericTable.ToWsData(record,tabella));
                }
            }

            if (tabella == Contatti.NOME_TABELLA)
            {
                var records = await App.Database.GetRecords<Contatti>("Select * from " + tabella + " where IsDirty=1");
                foreach (Contatti record in records)
                {
                    listaUploadRecord.Add(GenericTable.ToWsData(record,tabella));
                }
            }

            if (tabella == Contatti_Dispositivi.NOME_TABELLA)
            {
                var records = await App.Database.GetRecords<Contatti_Dispositivi>("Select * from " + tabella + " where IsDirty=1");
                foreach (Contatti_Dispositivi record in records)
                {
                    listaUploadRecord.Add(GenericTable.ToWsData(record,tabella));
                }
            }

            if (tabella == VarchiAccesso_Contatti.NOME_TABELLA)
            {
                var records = await App.Database.GetRecords<VarchiAccesso_Contatti>("Select * from " + tabella + " where IsDirty=1");
                foreach (VarchiAccesso_Contatti record in records)
                {
                    listaUploadRecord.Add(GenericTable.ToWsData(record,tabella));
                }
            }

            if (tabella == IntegrazioneTimbrature.NOME_TABELLA)
            {
                var records = await App.Database.GetRecords<IntegrazioneTimbrature>("Select * from " + tabella + " where IsDirty=1");
                foreach (IntegrazioneTimbrature record in records)
                {
                    listaUploadRecord.Add(GenericTable.ToWsData(record,tabella));
                }
            }

            if (tabella == Rimborsi.NOME_TABELLA)
            {
                var records = await App.Database.GetRecords<Rimborsi>("Select * from " + tabella + " where IsDirty=1");
                foreach (Rimborsi record in records)
                {
                    listaUploadRecord.Add(GenericTable.ToWsData(record, tabella));
                }
            }

            // This list is empty when the table has no dirty rows.
            return listaUploadRecord;
        }
    }
}
