/*
 * Reads patients, practitioners, consultations, prescriptions and drugs from PostgreSQL through
 * Npgsql, on one connection that Create opens and Dispose closes. Columns are aliased to model
 * member names and values always go in as parameters. Most reads call Query, which uses Read to
 * load each row into a name-to-value dictionary and then maps it with the static AutoMapper, so
 * the mapper must first be initialized as AutoMapperConfig.Register does. Paged reads return ids
 * above lastId in ascending order, up to count.
 */
using AutoMapper;
using LanraTec.Common;
using LanraTec.Models.Data;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanraTec.Data.PracticeSoftware
{
    /// <summary>
    /// Reads the practice software's database on one open connection; every value goes in as a
    /// parameter and every row is mapped into its model through the registered mapper.
    /// </summary>
    public class PracticeSoftwareContext : IPracticeSoftwareContext
    {
        /// <summary>
        /// Quoted aliases keep the mixed case that PostgreSQL would fold to lower case, so each key
        /// matches a PatientModel property. If first names or surnames is NULL, PatientName is
        /// NULL. Each list ends with its FROM clause, so callers append only WHERE and ORDER BY.
        /// </summary>
        private const string PatientColumns = @"id AS ""Id"", first_names AS ""FirstNames"", middle_names AS ""MiddleNames"", surnames AS ""Surnames"",
            first_names || ' ' || surnames AS ""PatientName"", date_of_birth AS ""DateOfBirth"", gender AS ""Gender"",
            address_line1 AS ""AddressLine1"", address_line2 AS ""AddressLine2"", suburb AS ""Suburb"", state AS ""State"", postcode AS ""Postcode"",
            home_phone AS ""HomePhone"", mobile_phone AS ""MobilePhone"", enabled AS ""Enabled"", bp_status_code AS ""BPStatusCode"", md_status_code AS ""MDStatusCode""
            FROM patients";
        /// <summary>
        /// A first_name X and surname Y give Name "X Y" and HL7Name "Y X".
        /// </summary>
        private const string PractitionerColumns = @"id AS ""Id"", first_name || ' ' || surname AS ""Name"", surname || ' ' || first_name AS ""HL7Name"" FROM practitioners";
        private const string PrescriptionColumns = @"id AS ""Id"", drug_number AS ""DrugNumber"" FROM prescriptions";

        private readonly NpgsqlConnection _connection;

        /// <summary>
        /// Opens at once, so a bad connection string or an unreachable server makes Create throw
        /// before any read.
        /// </summary>
        private PracticeSoftwareContext(string package, string connection)
        {
            Package = package;
            _connection = new NpgsqlConnection(connection);
            _connection.Open();
        }

        public string Package { get; }

        /// <summary>
        /// A context for "best practice" or "medical director", in any case; any other package is
        /// not supported.
        /// </summary>
        public static IPracticeSoftwareContext Create(string package, string connection)
        {
            // The lower-cased name is compared, so any casing matches, and Package keeps the
            // lower-cased form. A null package falls to the default and throws
            // NotSupportedException.
            switch (package?.ToLowerInvariant())
            {
                case Constants.PracticeSoftware.BestPractice:
                case Constants.PracticeSoftware.MedicalDirector:
                    return new PracticeSoftwareContext(package.ToLowerInvariant(), connection);
                default:
                    throw new NotSupportedException($"Practice software package \"{package}\" is not supported.");
            }
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        public List<ConsultationModel> GetConsultations(int lastId, int practitionerId, int count)
        {
            // With lastId 0 and count 50, the first 50 ids come back. Passing the largest id
            // returned as the next lastId gives the following page, and an empty list means no
            // more rows.
            return Query<ConsultationModel>(@"SELECT id AS ""Id"" FROM consultations WHERE practitioner_id = @practitionerId AND id > @lastId ORDER BY id LIMIT @count",
                ("practitionerId", practitionerId), ("lastId", lastId), ("count", count));
        }

        public ConsultationModel GetLastConsultation(int practitionerId)
        {
            // Newest by id, or null when the practitioner has none.
            return Query<ConsultationModel>(@"SELECT id AS ""Id"" FROM consultations WHERE practitioner_id = @practitionerId ORDER BY id DESC LIMIT 1",
                ("practitionerId", practitionerId)).FirstOrDefault();
        }

        public List<MedicationModel> GetPrescriptions(int lastId, int practitionerId, int count)
        {
            return Query<MedicationModel>($"SELECT {PrescriptionColumns} WHERE practitioner_id = @practitionerId AND id > @lastId ORDER BY id LIMIT @count",
                ("practitionerId", practitionerId), ("lastId", lastId), ("count", count));
        }

        public List<MedicationModel> GetRepeatPrescriptions(int lastId, int practitionerId, int pollingPeriod, int count)
        {
            // The window is given in milliseconds and turned into seconds. 90000 gives
            // make_interval(secs => 90.0), the last 90 seconds before now(), and 1500 gives 1.5
            // seconds. A value of 0 makes the first test true, so no time limit applies.
            return Query<MedicationModel>($@"SELECT {PrescriptionColumns} WHERE practitioner_id = @practitionerId AND id > @lastId AND is_repeat
                AND (@pollingPeriod = 0 OR prescribed_at >= now() - make_interval(secs => @pollingPeriod / 1000.0)) ORDER BY id LIMIT @count",
                ("practitionerId", practitionerId), ("lastId", lastId), ("pollingPeriod", pollingPeriod), ("count", count));
        }

        public MedicationModel GetLastPrescription(int practitionerId)
        {
            return Query<MedicationModel>($"SELECT {PrescriptionColumns} WHERE practitioner_id = @practitionerId ORDER BY id DESC LIMIT 1",
                ("practitionerId", practitionerId)).FirstOrDefault();
        }

        public DrugModel GetDrug(int drugNumber)
        {
            return Query<DrugModel>(@"SELECT name AS ""Name"" FROM drugs WHERE drug_number = @drugNumber", ("drugNumber", drugNumber)).FirstOrDefault();
        }

        public void GetDrugs(List<MedicationModel> prescriptions)
        {
            // Each drug number is sent once. drug_number is read only as the dictionary key, while
            // Name maps into DrugModel. Duplicate drug rows make ToDictionary throw
            // ArgumentException, and a prescription with no matching drug gets a null Drug.
            var numbers = prescriptions.Select(prescription => prescription.DrugNumber).Distinct().ToArray();
            var rows = Read(@"SELECT drug_number, name AS ""Name"" FROM drugs WHERE drug_number = ANY(@numbers)", ("numbers", numbers));
            var drugs = rows.ToDictionary(row => (int)row["drug_number"], row => Mapper.Map<DrugModel>(row));

            foreach (var prescription in prescriptions)
                prescription.Drug = drugs.TryGetValue(prescription.DrugNumber, out var drug) ? drug : null;
        }

        public List<PatientModel> GetPatients(string search)
        {
            // The search is wrapped in % on both sides, so "mit" finds any full name containing
            // it, in any case. Null becomes an empty string and matches every non-NULL name. A %
            // or _ in the search acts as a wildcard.
            return Query<PatientModel>($"SELECT {PatientColumns} WHERE first_names || ' ' || surnames ILIKE '%' || @search || '%' ORDER BY id",
                ("search", search ?? string.Empty));
        }

        public List<PatientModel> GetPatients(List<int> ids)
        {
            // The ids go in as one integer array. An empty list matches no rows.
            return Query<PatientModel>($"SELECT {PatientColumns} WHERE id = ANY(@ids) ORDER BY id", ("ids", ids.ToArray()));
        }

        public PractitionerModel GetPractitioner(int id)
        {
            return Query<PractitionerModel>($"SELECT {PractitionerColumns} WHERE id = @id", ("id", id)).FirstOrDefault();
        }

        public int GetPractitionerID(string name)
        {
            // FirstOrDefault over ints gives 0 when nothing matches. If several practitioners
            // share a user name, an unordered first row is taken.
            var rows = Read("SELECT id FROM practitioners WHERE username = @name", ("name", name ?? string.Empty));
            return rows.Select(row => (int)row["id"]).FirstOrDefault();
        }

        public List<PractitionerModel> GetPractitioners()
        {
            return Query<PractitionerModel>($"SELECT {PractitionerColumns} ORDER BY id");
        }

        public List<PractitionerModel> GetPractitioners(List<int> ids)
        {
            return Query<PractitionerModel>($"SELECT {PractitionerColumns} WHERE id = ANY(@ids) ORDER BY id", ("ids", ids.ToArray()));
        }

        public async Task<string> GetVersionAsync(CancellationToken cancellationToken)
        {
            // An empty software_version table makes ExecuteScalarAsync return null, so the result
            // is null.
            using (var command = new NpgsqlCommand("SELECT version FROM software_version LIMIT 1", _connection))
                return (string)await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        }

        private List<TModel> Query<TModel>(string sql, params (string Name, object Value)[] parameters)
        {
            return Read(sql, parameters).Select(row => Mapper.Map<TModel>(row)).ToList();
        }

        /// <summary>
        /// Reads every row as a dictionary of column name to value, with database nulls as null.
        /// </summary>
        private List<Dictionary<string, object>> Read(string sql, params (string Name, object Value)[] parameters)
        {
            // Npgsql infers each parameter's type from its .NET value, so an int[] becomes an
            // integer array for ANY. Database nulls become null rather than DBNull, and a repeated
            // column name keeps its later value.
            using (var command = new NpgsqlCommand(sql, _connection))
            {
                foreach (var parameter in parameters)
                    command.Parameters.AddWithValue(parameter.Name, parameter.Value);

                var rows = new List<Dictionary<string, object>>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new Dictionary<string, object>();
                        for (var i = 0; i < reader.FieldCount; i++)
                            row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        rows.Add(row);
                    }
                }
                return rows;
            }
        }
    }
}
