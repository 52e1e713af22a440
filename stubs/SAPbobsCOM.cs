// Stand-in for the SAP Business One DI API (SAPbobsCOM), not the maker's code: the company database
// is a SQLite file named by the setting SBO_COMPANY_DB (company.db in the working directory without
// it), attached as schema dbo. Report types are kept in table RTYP and report layouts in RDOC.
using System;
using System.Collections.Generic;
using Mono.Data.Sqlite;

namespace SAPbobsCOM
{
    public enum BoObjectTypes { BoRecordset, oUserTables, oUserFields }
    public enum BoFieldTypes { db_Alpha }
    public enum ServiceTypes { ReportTypesService, ReportLayoutsService }
    public enum CompanyServiceDataInterfaces { csdiBlobParams, csdiBlob }
    public enum ReportTypesServiceDataInterfaces { rtsReportType }
    public enum ReportLayoutsServiceDataInterfaces { rlsdiReportLayout }
    public enum ReportLayoutCategoryEnum { rlcCrystal }

    public class Company
    {
        SqliteConnection oConnection;
        int iLastError;
        string sLastError = "";

        /// <summary>
        /// This stub gives the operating system's user name and cannot be set. In the DI API,
        /// UserName is a settable property that names the company user Connect logs in with.
        /// </summary>
        public string UserName
        {
            get { return Environment.UserName; }
        }

        public UserTables UserTables
        {
            get { return new UserTables(this); }
        }

        public int Connect()
        {
            try
            {
                oConnection = new SqliteConnection("Data Source=:memory:");
                oConnection.Open();
                Command("ATTACH DATABASE @p0 AS dbo", Environment.GetEnvironmentVariable("SBO_COMPANY_DB") ?? "company.db").ExecuteNonQuery();
                Command("CREATE TABLE IF NOT EXISTS dbo.RTYP (TypeCode TEXT PRIMARY KEY, TypeName TEXT, AddonName TEXT, AddonFormType TEXT, MenuID TEXT, DefaultReportLayout TEXT)").ExecuteNonQuery();
                Command("CREATE TABLE IF NOT EXISTS dbo.RDOC (DocCode TEXT PRIMARY KEY, DocName TEXT, Author TEXT, Category TEXT, TypeCode TEXT, Template BLOB)").ExecuteNonQuery();
                return 0;
            }
            catch (Exception ex)
            {
                iLastError = -1;
                sLastError = ex.Message;
                return iLastError;
            }
        }

        public void GetLastError(out int errCode, out string errMsg)
        {
            errCode = iLastError;
            errMsg = sLastError;
        }

        public object GetBusinessObject(BoObjectTypes objectType)
        {
            switch (objectType)
            {
                case BoObjectTypes.BoRecordset:
                    return new Recordset(this);
                case BoObjectTypes.oUserTables:
                    return new UserTablesMD(this);
                default:
                    return new UserFieldsMD(this);
            }
        }

        public CompanyService GetCompanyService()
        {
            return new CompanyService(this);
        }

        // A command on the database, the values bound as @p0, @p1, ...
        internal SqliteCommand Command(string sql, params object[] values)
        {
            SqliteCommand oCommand = oConnection.CreateCommand();
            oCommand.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                oCommand.Parameters.AddWithValue("@p" + i, values[i]);
            }
            return oCommand;
        }

        // Runs a statement that the caller reports by result: 0 when done, nonzero when the database refuses it,
        // whose reason GetLastError then gives.
        internal int Try(string sql, params object[] values)
        {
            try
            {
                Command(sql, values).ExecuteNonQuery();
                return 0;
            }
            catch (SqliteException ex)
            {
                sLastError = ex.Message;
                return iLastError = -1;
            }
        }

        // A new unique code for a row of the table: the prefix and the next row number.
        internal string NewCode(string prefix, string table)
        {
            return prefix + Command("SELECT ifnull(max(rowid), 0) + 1 FROM dbo." + table).ExecuteScalar();
        }
    }

    public class Field
    {
        internal string Name;

        public object Value { get; set; }
    }

    public class Fields
    {
        internal readonly List<Field> List = new List<Field>();

        // Takes a column's index, or a field's name: a user table's field is added when first named.
        public Field Item(object index)
        {
            if (index is int)
            {
                return List[(int)index];
            }
            Field oField = List.Find(f => f.Name == (string)index);
            if (oField == null)
            {
                oField = new Field { Name = (string)index };
                List.Add(oField);
            }
            return oField;
        }
    }

    public class Recordset
    {
        readonly Company oCompany;
        readonly List<object[]> oRows = new List<object[]>();
        int iRow;

        internal Recordset(Company company)
        {
            oCompany = company;
        }

        public Fields Fields { get; } = new Fields();

        public int RecordCount
        {
            get { return oRows.Count; }
        }

        public bool EoF
        {
            get { return iRow >= oRows.Count; }
        }

        public void DoQuery(string sql)
        {
            oRows.Clear();
            Fields.List.Clear();
            using (SqliteDataReader oReader = oCompany.Command(sql).ExecuteReader())
            {
                for (int i = 0; i < oReader.FieldCount; i++)
                {
                    // Without rows a column holds its empty value: "" for text, 0 for a number or an
                    // untyped column such as COUNT(...).
                    Fields.List.Add(new Field { Name = oReader.GetName(i), Value = oReader.GetFieldType(i) == typeof(string) ? "" : (object)0 });
                }
                while (oReader.Read())
                {
                    object[] oValues = new object[oReader.FieldCount];
                    oReader.GetValues(oValues);
                    oRows.Add(oValues);
                }
            }
            iRow = -1;
            MoveNext();
        }

        public void MoveNext()
        {
            iRow++;
            for (int i = 0; !EoF && i < Fields.List.Count; i++)
            {
                Fields.List[i].Value = oRows[iRow][i];
            }
        }
    }

    public class UserTables
    {
        readonly Company oCompany;

        internal UserTables(Company company)
        {
            oCompany = company;
        }

        public UserTable Item(string name)
        {
            if (Convert.ToInt64(oCompany.Command("SELECT COUNT(*) FROM dbo.sqlite_master WHERE type = 'table' AND name = @p0", "@" + name).ExecuteScalar()) == 0)
            {
                throw new ArgumentException("No user table @" + name);
            }
            return new UserTable(oCompany, "@" + name);
        }
    }

    public class UserFields
    {
        public Fields Fields { get; } = new Fields();
    }

    public class UserTable
    {
        readonly Company oCompany;
        readonly string sTable;

        internal UserTable(Company company, string table)
        {
            oCompany = company;
            sTable = table;
        }

        public string Code { get; set; }
        public string Name { get; set; }
        public UserFields UserFields { get; } = new UserFields();

        public int Add()
        {
            List<string> oColumns = new List<string> { "Code", "Name" };
            List<object> oValues = new List<object> { Code, Name };
            List<string> oParams = new List<string> { "@p0", "@p1" };
            foreach (Field oField in UserFields.Fields.List)
            {
                oParams.Add("@p" + oColumns.Count);
                oColumns.Add(oField.Name);
                oValues.Add(oField.Value);
            }
            return oCompany.Try("INSERT INTO dbo.[" + sTable + "] ([" + string.Join("], [", oColumns) + "]) VALUES (" + string.Join(", ", oParams) + ")", oValues.ToArray());
        }
    }

    public class UserTablesMD
    {
        readonly Company oCompany;

        internal UserTablesMD(Company company)
        {
            oCompany = company;
        }

        public string TableName { get; set; }
        public string TableDescription { get; set; }

        /// <summary>
        /// Creates only the Code and Name columns and ignores TableDescription, which the DI API
        /// records as the user table's description.
        /// </summary>
        public int Add()
        {
            return oCompany.Try("CREATE TABLE dbo.[@" + TableName + "] (Code TEXT PRIMARY KEY, Name TEXT)");
        }
    }

    public class UserFieldsMD
    {
        readonly Company oCompany;

        internal UserFieldsMD(Company company)
        {
            oCompany = company;
        }

        public string TableName { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public BoFieldTypes Type { get; set; }
        public int Size { get; set; }
        public int EditSize { get; set; }

        /// <summary>
        /// Always adds a TEXT column and ignores Description, Type, Size and EditSize, which the DI
        /// API applies to the new user field.
        /// </summary>
        public int Add()
        {
            return oCompany.Try("ALTER TABLE dbo.[" + TableName + "] ADD COLUMN [U_" + Name + "] TEXT");
        }
    }

    public class CompanyService
    {
        readonly Company oCompany;

        internal CompanyService(Company company)
        {
            oCompany = company;
        }

        public object GetBusinessService(ServiceTypes serviceType)
        {
            if (serviceType == ServiceTypes.ReportTypesService)
            {
                return new ReportTypesService(oCompany);
            }
            return new ReportLayoutsService(oCompany);
        }

        public object GetDataInterface(CompanyServiceDataInterfaces dataInterface)
        {
            if (dataInterface == CompanyServiceDataInterfaces.csdiBlobParams)
            {
                return new BlobParams();
            }
            return new Blob();
        }

        // Writes the Base64 content's bytes into the row of the table that the key segments select.
        public void SetBlob(BlobParams blobParams, Blob blob)
        {
            List<object> oValues = new List<object> { Convert.FromBase64String(blob.Content) };
            List<string> oWhere = new List<string>();
            foreach (BlobTableKeySegment oSegment in blobParams.BlobTableKeySegments.List)
            {
                oWhere.Add("[" + oSegment.Name + "] = @p" + oValues.Count);
                oValues.Add(oSegment.Value);
            }
            if (oCompany.Command("UPDATE dbo.[" + blobParams.Table + "] SET [" + blobParams.Field + "] = @p0 WHERE " + string.Join(" AND ", oWhere), oValues.ToArray()).ExecuteNonQuery() == 0)
            {
                throw new ArgumentException("No row of " + blobParams.Table + " has that key");
            }
        }
    }

    public class ReportTypesService
    {
        readonly Company oCompany;

        internal ReportTypesService(Company company)
        {
            oCompany = company;
        }

        public object GetDataInterface(ReportTypesServiceDataInterfaces dataInterface)
        {
            return new ReportType();
        }

        public ReportTypeParams AddReportType(ReportType reportType)
        {
            string sTypeCode = oCompany.NewCode("T", "RTYP");
            oCompany.Command("INSERT INTO dbo.RTYP (TypeCode, TypeName, AddonName, AddonFormType, MenuID, DefaultReportLayout) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                sTypeCode, reportType.TypeName, reportType.AddonName, reportType.AddonFormType, reportType.MenuID, reportType.DefaultReportLayout).ExecuteNonQuery();
            return new ReportTypeParams { TypeCode = sTypeCode };
        }

        public ReportType GetReportType(ReportTypeParams reportTypeParams)
        {
            using (SqliteDataReader oReader = oCompany.Command("SELECT TypeName, AddonName, AddonFormType, MenuID, DefaultReportLayout FROM dbo.RTYP WHERE TypeCode = @p0", reportTypeParams.TypeCode).ExecuteReader())
            {
                if (!oReader.Read())
                {
                    throw new ArgumentException("No report type " + reportTypeParams.TypeCode);
                }
                return new ReportType { TypeCode = reportTypeParams.TypeCode, TypeName = Convert.ToString(oReader[0]), AddonName = Convert.ToString(oReader[1]),
                    AddonFormType = Convert.ToString(oReader[2]), MenuID = Convert.ToString(oReader[3]), DefaultReportLayout = Convert.ToString(oReader[4]) };
            }
        }

        public void UpdateReportType(ReportType reportType)
        {
            oCompany.Command("UPDATE dbo.RTYP SET TypeName = @p1, AddonName = @p2, AddonFormType = @p3, MenuID = @p4, DefaultReportLayout = @p5 WHERE TypeCode = @p0",
                reportType.TypeCode, reportType.TypeName, reportType.AddonName, reportType.AddonFormType, reportType.MenuID, reportType.DefaultReportLayout).ExecuteNonQuery();
        }
    }

    public class ReportLayoutsService
    {
        readonly Company oCompany;

        internal ReportLayoutsService(Company company)
        {
            oCompany = company;
        }

        public object GetDataInterface(ReportLayoutsServiceDataInterfaces dataInterface)
        {
            return new ReportLayout();
        }

        public ReportLayoutParams AddReportLayout(ReportLayout reportLayout)
        {
            string sDocCode = oCompany.NewCode("L", "RDOC");
            oCompany.Command("INSERT INTO dbo.RDOC (DocCode, DocName, Author, Category, TypeCode) VALUES (@p0, @p1, @p2, @p3, @p4)",
                sDocCode, reportLayout.Name, reportLayout.Author, reportLayout.Category.ToString(), reportLayout.TypeCode).ExecuteNonQuery();
            return new ReportLayoutParams { LayoutCode = sDocCode };
        }
    }

    public class ReportType
    {
        public string TypeCode { get; set; }
        public string TypeName { get; set; }
        public string AddonName { get; set; }
        public string AddonFormType { get; set; }
        public string MenuID { get; set; }
        public string DefaultReportLayout { get; set; }
    }

    public class ReportTypeParams
    {
        public string TypeCode { get; set; }
    }

    public class ReportLayout
    {
        public string Author { get; set; }
        public ReportLayoutCategoryEnum Category { get; set; }
        public string Name { get; set; }
        public string TypeCode { get; set; }
    }

    public class ReportLayoutParams
    {
        public string LayoutCode { get; set; }
    }

    public class BlobTableKeySegment
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class BlobTableKeySegments
    {
        internal readonly List<BlobTableKeySegment> List = new List<BlobTableKeySegment>();

        public BlobTableKeySegment Add()
        {
            BlobTableKeySegment oSegment = new BlobTableKeySegment();
            List.Add(oSegment);
            return oSegment;
        }
    }

    public class BlobParams
    {
        public string Table { get; set; }
        public string Field { get; set; }
        public BlobTableKeySegments BlobTableKeySegments { get; } = new BlobTableKeySegments();
    }

    public class Blob
    {
        public string Content { get; set; }
    }
}
