/*
 * Base class for the SQLite record types. It supplies shared columns and converts records to and
 * from WsData rows keyed by property name, using reflection. FromWsData calls GetIstanzaRecord to
 * get the concrete type for a table name, then fills each property whose name the row contains.
 * Both converters handle only string, int, decimal, double, DateTime and Boolean properties and
 * skip the rest. GetNextIndex depends on each subclass constructor setting CampoNumeratore to its
 * key column.
 */
using SQLite;
using System;
using System.Reflection;
using System.Data;
using System.Threading.Tasks;

namespace Timbrature.Models
{
    public class GenericTable
    {
        public DateTime DataInserimento { get; set; }
        public DateTime DataModifica { get; set; }
        public int IdOperatore { get; set; }
        public Boolean IsDirty { get; set; }
        public Boolean IsTombstone { get; set; }

        /// <summary>
        /// Name of the key column GetNextIndex queries. [Ignore] keeps it out of the table, and
        /// ToWsData excludes it by name.
        /// </summary>
        [Ignore]
        public String CampoNumeratore { get; set; }

        public static WsData ToWsData(GenericTable rec, String table)
        {
            // GetProperties on the runtime type returns the subclass's public properties plus the
            // inherited ones here, so all of them are candidates for the row.
            PropertyInfo[] recordType = rec.GetType().GetProperties();
            WsData row = new WsData();
            foreach (PropertyInfo pi in recordType)
            {
                string propertyName = pi.Name;
                // Only CampoNumeratore is excluded by name. Other properties, including [Ignore]
                // ones, are added if their type is handled.
                if (propertyName != "CampoNumeratore")
                {
                    // Any exception leaves this property out of the row and the loop continues.
                    // For example, a null string property makes ToString throw, so it is omitted
                    // rather than sent as null.
                    try
                    {
                        // These are separate ifs, but a property type can match at most one, so
                        // each property is added once at most.
                        if (pi.PropertyType == typeof(string))
                        {
                            row.Add(propertyName, pi.GetValue(rec).ToString());
                        }
                        if (pi.PropertyType == typeof(int))
                        {
                            if (pi.GetValue(rec).ToString() != "")
                            {
                                row.Add(propertyName, Convert.ToInt32(pi.GetValue(rec)));
                            }
                            else
                            {
                                row.Add(propertyName, DBNull.Value);
                            }
                        }
                        if (pi.PropertyType == typeof(decimal))
                        {
                            if (pi.GetValue(rec).ToString() != "")
                            {
                                row.Add(propertyName, Convert.ToDecimal(pi.GetValue(rec)));
                            }
                            else
                            {
                                row.Add(propertyName, DBNull.Value);
                            }
                        }
                        if (pi.PropertyType == typeof(double))
                        {
                            if (pi.GetValue(rec).ToString() != "")
                            {
                                row.Add(propertyName, Convert.ToDouble(pi.GetValue(rec)));
                            }
                            else
                            {
                                row.Add(propertyName, DBNull.Value);
                            }
                        }
                        if (pi.PropertyType == typeof(DateTime))
                        {
                            if (pi.GetValue(rec).ToString() != "")
                            {
                                row.Add(propertyName, Convert.ToDateTime(pi.GetValue(rec)));
                            }
                            else
                            {
                                row.Add(propertyName, DateTime.Now);
                            }
                        }
                        if (pi.PropertyType == typeof(Boolean))
                        {
                            if (pi.GetValue(rec).ToString() != "")
                            {
                                row.Add(propertyName, Convert.ToBoolean(pi.GetValue(rec)));
                            }
                            else
                            {
                                row.Add(propertyName, DBNull.Value);
                            }
                        }
                    }
                    catch (Exception)
                    { }
                }




            }
            return row;
        }

        /// <summary>
        /// Builds a record of the class registered for table. If the name is unknown,
        /// GetIstanzaRecord returns null and the GetType call throws.
        /// </summary>
        internal static GenericTable FromWsData(WsData r, String table)
        {

            GenericTable record = GetIstanzaRecord(table);

            PropertyInfo[] recordType = record.GetType().GetProperties();

            foreach (PropertyInfo prop in recordType)
            {
                // Properties missing from the row keep their constructor values. CampoNumeratore
                // therefore survives a round trip, because ToWsData never writes it.
                if (r.ContainsKey(prop.Name))
                {
                    String propertyName = prop.Name;
                    // A failed conversion or SetValue is swallowed and leaves the constructor
                    // default. For example, "12" gives an int 12, but "12.5" throws
                    // FormatException and the int stays 0.
                    try
                    {
                        if (prop.PropertyType == typeof(string))
                        {
                            prop.SetValue(record, r[propertyName].ToString(), null);

                        }
                        if (prop.PropertyType == typeof(int))
                        {
                            if (r[propertyName].ToString() != "")
                            {
                                prop.SetValue(record, Convert.ToInt32(r[propertyName]), null);

                            }
                            else
                            {
                                // Reflection rejects DBNull for a value-type property. An empty
                                // value therefore ends in the catch and the property keeps its
                                // default.
                                prop.SetValue(record, DBNull.Value, null);
                            }
                        }
                        if (prop.PropertyType == typeof(decimal))
                        {
                            if (r[propertyName].ToString() != "")
                            {
                                prop.SetValue(record, Convert.ToDecimal(r[propertyName]), null);

                            }
                            else
                            {
                                prop.SetValue(record, DBNull.Value, null);
                            }
                        }
                        if (prop.PropertyType == typeof(double))
                        {
                            if (r[propertyName].ToString() != "")
                            {
                                prop.SetValue(record, Convert.ToDouble(r[propertyName]), null);

                            }
                            else
                            {
                                prop.SetValue(record, DBNull.Value, null);
                            }
                        }
                        if (prop.PropertyType == typeof(DateTime))
                        {
                            if (r[propertyName].ToString() != "")
                            {
                                prop.SetValue(record, Convert.ToDateTime(r[propertyName]), null);

                            }
                            else
                            {
                                // An empty date value is replaced by the current local time, not
                                // by DateTime.MinValue.
                                prop.SetValue(record, DateTime.Now, null);
                            }
                        }
                        if (prop.PropertyType == typeof(Boolean))
                        {
                            if (r[propertyName].ToString() != "")
                            {
                                // Convert.ToBoolean accepts "True"/"False" in any case and numeric
                                // values such as 1. A string "1" throws FormatException, so the
                                // flag stays false.
                                prop.SetValue(record, Convert.ToBoolean(r[propertyName]), null);

                            }
                            else
                            {
                                prop.SetValue(record, DBNull.Value, null);
                            }
                        }
                    }
                    catch (Exception)
                    { }
                }
            }

            return record;
        }

        /// <summary>
        /// Maps a table name to a new empty record by exact, case-sensitive comparison with each
        /// class's NOME_TABELLA. Unknown names give null. A new record class needs a branch here,
        /// or FromWsData cannot build it.
        /// </summary>
        public static GenericTable GetIstanzaRecord(string table)
        {

            if (table == Presenze.NOME_TABELLA)
                return new Presenze();
            else if (table == Assenze.NOME_TABELLA)
                return new Assenze();
            else if (table == Timbrature.NOME_TABELLA)
                return new Timbrature();
            else if (table == Contatti.NOME_TABELLA)
                return new Contatti();
            else if (table == Contatti_Dispositivi.NOME_TABELLA)
                return new Contatti_Dispositivi();
            else if (table == ProfiloUtenze.NOME_TABELLA)
                return new ProfiloUtenze();
            else if (table == VarchiAccesso.NOME_TABELLA)
                return new VarchiAccesso();
            else if (table == VarchiAccesso_Contatti.NOME_TABELLA)
                return new VarchiAccesso_Contatti();
            else if (table == ClassificazioneOre.NOME_TABELLA)
                return new ClassificazioneOre();
            else if (table == OrariRighe.NOME_TABELLA)
                return new OrariRighe();
            else if (table == IntegrazioneTimbrature.NOME_TABELLA)
                return new IntegrazioneTimbrature();
            else if (table == Attivita.NOME_TABELLA)
                return new Attivita();
            else if (table == CategorieRimborso.NOME_TABELLA)
                return new CategorieRimborso();
            else if (table == Rimborsi.NOME_TABELLA)
                return new Rimborsi();
            else
                return null;

        }

        /// <summary>
        /// Returns a key for a new record from the negative range, one below the smallest existing
        /// key. For example, keys {-3, 5} give min -3 and return -4, and keys {1, 2} give min 1 and
        /// return -1. A query exception is logged and also gives -1. With no CampoNumeratore the
        /// result is 0.
        /// </summary>
        public async Task<int> GetNextIndex(String tabella)
        {

            if ((CampoNumeratore != null) && (CampoNumeratore != ""))
            {
                try
                {
                    // tabella must be the table that holds CampoNumeratore.
                    // ClassificazioneOreView, for example, passes
                    // IntegrazioneTimbrature.NOME_TABELLA.
                    int index = await App.Database.GetScalar<int>("Select min(" + CampoNumeratore + ") from " + tabella);
                    if (index < 0)
                        return index - 1;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
                // Reached when the smallest key is zero or positive, or when the query threw.
                return -1;
            }
            else
                return 0;
        }


    }
}
