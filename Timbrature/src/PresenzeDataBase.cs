/*
 * Wraps one async SQLite connection: the constructor creates the tables the app uses, and generic
 * helpers run raw SQL queries and scalar lookups and write GenericTable rows. Inserts, updates and
 * deletes stamp change-tracking fields before writing. DeleteRecord only marks a row as a
 * tombstone, while LocalDeleteRecord removes it. Other helpers read a table's schema or row count,
 * and GetConnection opens a separate synchronous connection.
 */
using System.Security.Principal;
using Timbrature.Models;
using Newtonsoft.Json;
using PublicHoliday;
using SQLite;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Connectivity;

namespace Timbrature
{
	public class PresenzeDataBase
    {
        private SQLiteAsyncConnection database;
        public PresenzeDataBase(string path)
        {
            // In sqlite-net the second argument stores DateTime values as ticks.
            database = new SQLiteAsyncConnection(path, true);

            try
            {
                // Wait() blocks so each table exists before the constructor returns; an exception
                // from any call skips the remaining tables and is swallowed.
                database.CreateTableAsync<Presenze>().Wait();
                database.CreateTableAsync<Models.Timbrature>().Wait();
                database.CreateTableAsync<Contatti>().Wait();
                database.CreateTableAsync<Contatti_Dispositivi>().Wait();
                database.CreateTableAsync<ProfiloUtenze>().Wait();
                database.CreateTableAsync<VarchiAccesso>().Wait();
                database.CreateTableAsync<VarchiAccesso_Contatti>().Wait();
                database.CreateTableAsync<ClassificazioneOre>().Wait();
                database.CreateTableAsync<OrariRighe>().Wait();
                database.CreateTableAsync<IntegrazioneTimbrature>().Wait();
                database.CreateTableAsync<Attivita>().Wait();
                database.CreateTableAsync<Assenze>().Wait();
                database.CreateTableAsync<CategorieRimborso>().Wait();
                database.CreateTableAsync<Rimborsi>().Wait();
            }
            catch (Exception ex)
            {
                
            }
        }


        public T GetRecord<T>(string query) where T : new()
        {
            // Reading Result blocks until the query completes; the first row is returned, or
            // default (null for classes) when there are none.
            var record = GetRecords<T>(query);
            if (record.Result != null && record.Result.Count > 0)
                return record.Result[0];

            return default;
        }

        public Task<List<T>> GetRecords<T>(string query) where T : new()
        {
            return database.QueryAsync<T>(query);
        }


        public Task<List<T>> GetRecords<T>(string query, params object[] args) where T : new()
        {
            return database.QueryAsync<T>(query, args);
        }


        public Task<T> GetScalar<T>(string query) where T : new()
        {
            return database.ExecuteScalarAsync<T>(query);
        }


        public Task<int> UpdateRecord(GenericTable item)
        {
            // Setting IsDirty to true flags the row as changed; SilentUpdateRecord writes the same
            // stamps but clears the flag.
            item.IsDirty            = true;
            item.DataModifica       = DateTime.Now;
            item.IdOperatore        = Settings.IdUtente;

            return database.UpdateAsync(item);
        }

        public Task<int> SilentUpdateRecord(GenericTable item)
        {
            item.IsDirty            = false;
            item.DataModifica       = DateTime.Now;
            item.IdOperatore        = Settings.IdUtente;

            return database.UpdateAsync(item);
        }

        public Task<int> InsertRecord(GenericTable item)
        {
            item.IsDirty            = true;
            item.DataInserimento    = DateTime.Now;
            item.DataModifica       = DateTime.Now;
            item.IdOperatore        = Settings.IdUtente;

            return database.InsertAsync(item);
        }

        public Task<int> DeleteRecord(GenericTable item)
        {
            // This is a soft delete: the row stays in the table, marked with IsTombstone and
            // IsDirty, and DataModifica is not updated.
            item.IsDirty    = true;
            item.IsTombstone       = true;
            
            return database.UpdateAsync(item);
        }

        public Task<int> LocalDeleteRecord(GenericTable item)
        {
            // Physically removes the row, with no flags or stamps.
            return database.DeleteAsync(item);
        }

        


        public bool IsEmpty()
        {
            return (true);
        }

        private class DummyObject
        {
            public string Sql { get; set; }
        }

        public async Task<string> PrintTableAsync(string table)
        {
            // Reads the CREATE statement from sqlite_master, with the table name passed as a
            // parameter.
            List<DummyObject> list = await database.QueryAsync<DummyObject>("SELECT sql FROM sqlite_master WHERE tbl_name = ? AND type = 'table'", table);
            if (list.Count > 0)
            {
                return list[0].Sql;
            }

            return "Nessuna tabella trovata.";
        }

        public async Task<int> ContaRecordAsync(string table)
        {
            // A table name cannot be a parameter, so single quotes are doubled inside the quoted
            // name, for example o'k becomes 'o''k'; a null name yields ''.
            return await database.ExecuteScalarAsync<int>("SELECT count(*) as numero from '" + table?.Replace("'", "''") + "'");
            
        }


        
        internal SQLiteConnection GetConnection()
        {
            // Each call returns a new connection on App.PATH rather than on the constructor's
            // path, and the caller owns it.
            return new SQLiteConnection(App.PATH,  true);
        }

        
    }
}
