/*
 * Runs the add-on without a message loop and checks what it stores. Start points SBO_COMPANY_DB at
 * a fresh temporary SQLite file, builds CreateReport and returns the client session it joined,
 * whose Do method then plays the user's actions. Save fills the setup form Form1 and presses its
 * item 1. WriteReport makes a small report file. Query reads the database file directly, so the
 * tests can assert on @VVUR_Table, RTYP, RDOC and @VVUR_Param, and on the ReportType that a UDO
 * form shows afterwards.
 */
using System;
using System.IO;
using Mono.Data.Sqlite;
using Xunit;

namespace UDOReport.Tests
{
    // One class, so the tests, which share the setting SBO_COMPANY_DB, run one at a time.
    public class CreateReportTests
    {
        // Starts the add-on as Program.Main does, on a fresh company database, and gives the client it joined.
        static SAPbouiCOM.Application Start()
        {
            // A new GUID-named file gives each test an empty company database. The setting must be
            // in place before CreateReport is built, since the stub's Company.Connect reads it
            // when it attaches the database.
            Environment.SetEnvironmentVariable("SBO_COMPANY_DB", Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"));
            // No Application.Run follows, so the Idle handler that reads standard input never
            // fires, and the test drives the client through Do instead.
            new CreateReport();
            // SboGuiApiClass.Connect sets Current to the session it creates, which is the one this
            // CreateReport joined.
            return SAPbouiCOM.Application.Current;
        }

        static void Save(SAPbouiCOM.Application oApp, string layoutName, string reportPath, string udoName)
        {
            oApp.Do("set Form1 EditText1 " + layoutName);
            oApp.Do("set Form1 EditText2 " + reportPath);
            oApp.Do("set Form1 EditText3 " + udoName);
            // A press raises ITEM_PRESSED twice, first with BeforeAction true and then false.
            oApp.Do("press Form1 1");
        }

        // The rows that the company database file holds for the query, a line each, columns joined by "|".
        static string Query(string sql)
        {
            // The file is opened directly rather than through the stub's attached schema, so
            // queries name tables without the dbo prefix.
            using (SqliteConnection oConnection = new SqliteConnection("Data Source=" + Environment.GetEnvironmentVariable("SBO_COMPANY_DB")))
            {
                oConnection.Open();
                SqliteCommand oCommand = oConnection.CreateCommand();
                oCommand.CommandText = sql;
                string sRows = "";
                using (SqliteDataReader oReader = oCommand.ExecuteReader())
                {
                    while (oReader.Read())
                    {
                        object[] oValues = new object[oReader.FieldCount];
                        oReader.GetValues(oValues);
                        sRows += string.Join("|", oValues) + "\n";
                    }
                }
                return sRows;
            }
        }

        static string WriteReport()
        {
            string sPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "inv.rpt");
            Directory.CreateDirectory(Path.GetDirectoryName(sPath));
            // AssertRegistered expects these five bytes back as hex(Template) = 52505400FF, which
            // shows the file's content was copied into the layout.
            File.WriteAllBytes(sPath, new byte[] { 0x52, 0x50, 0x54, 0x00, 0xFF });
            return sPath;
        }

        // One report type, named after the layout, whose default layout is named after the path and holds
        // the file as its template; the form shows the type, and @VVUR_Param records it.
        static void AssertRegistered(SAPbouiCOM.Application oApp, string reportPath)
        {
            string sTypeCode = oApp.Forms.Item("UDO_F_X2-1").ReportType;
            // The expected layout name is the path without ".rpt", so /tmp/abc/inv.rpt gives
            // /tmp/abc/inv. The joins require the type's default layout to be that layout, and a
            // @VVUR_Param row to name both the layout and the type.
            Assert.Equal(sTypeCode + "|InvoiceLayout|" + reportPath.Replace(".rpt", "") + "|52505400FF|UDO_FT_X2\n",
                Query("SELECT t.TypeCode, t.TypeName, d.DocName, hex(d.Template), p.U_FormName FROM RTYP t JOIN RDOC d ON d.DocCode = t.DefaultReportLayout JOIN [@VVUR_Param] p ON p.U_ReportName = d.DocName AND p.U_TypeCode = t.TypeCode"));
            // Exactly one row in each table shows that repeated activations or layout keys
            // registered nothing twice.
            Assert.Equal("1|1|1\n", Query("SELECT (SELECT COUNT(*) FROM RTYP), (SELECT COUNT(*) FROM RDOC), (SELECT COUNT(*) FROM [@VVUR_Param])"));
        }

        [Fact]
        public void Start_ShowsSetupFormWhoseFieldsKeepTheirOwnValues()
        {
            SAPbouiCOM.Application oApp = Start();
            SAPbouiCOM.Form oForm = oApp.Forms.GetForm("UDOReport.VVUR", 1);
            Assert.True(oForm.Visible);
            for (int i = 1; i <= 3; i++)
            {
                // Do splits an action into at most four words, so "value 1" stays whole as the
                // text to set.
                oApp.Do("set Form1 EditText" + i + " value " + i);
            }
            for (int i = 1; i <= 3; i++)
            {
                // Distinct values read back show that the three fields are not bound to one shared
                // data source.
                Assert.Equal("value " + i, ((SAPbouiCOM.EditText)oForm.Items.Item("EditText" + i).Specific).Value);
            }
        }

        [Fact]
        public void Save_StoresMapping_AndKeepsTheFirstRowOfALayoutName_TellingTheUser()
        {
            SAPbouiCOM.Application oApp = Start();
            Save(oApp, "InvoiceLayout", "inv.rpt", "X2");
            TextWriter oStdOut = Console.Out;
            StringWriter oShown = new StringWriter();
            // The stub's MessageBox prints to standard output, so capturing it shows what the user
            // was told.
            Console.SetOut(oShown);
            Save(oApp, "InvoiceLayout", "other.rpt", "Y");
            Console.SetOut(oStdOut);
            // Only the first save's row remains: its Code and Name are the layout name, followed
            // by the report path, the layout name and the form type UDO_FT_X2.
            Assert.Equal("InvoiceLayout|InvoiceLayout|inv.rpt|InvoiceLayout|UDO_FT_X2\n", Query("SELECT * FROM [@VVUR_Table]"));
            // The database's own unique-key message reaches the user through the message box.
            Assert.Contains("UNIQUE constraint failed", oShown.ToString());
        }

        [Fact]
        public void Activate_RegistersReportForUdoCodeWithDigit_AndLaterReusesItsTypeCode_EvenForASharedReport()
        {
            SAPbouiCOM.Application oApp = Start();
            string sPath = WriteReport();
            Save(oApp, "InvoiceLayout", sPath, "X2");
            // Activate opens form UDO_F_X2-1 of type UDO_FT_X2 when it is not yet open, then
            // raises FORM_ACTIVATE on it.
            oApp.Do("activate UDO_F_X2-1 UDO_FT_X2");
            string sTypeCode = oApp.Forms.Item("UDO_F_X2-1").ReportType;
            oApp.Do("activate UDO_F_X2-1 UDO_FT_X2");
            AssertRegistered(oApp, sPath);
            Assert.Equal(sTypeCode, oApp.Forms.Item("UDO_F_X2-1").ReportType);
            // A second layout with the same report path but another UDO must get its own type,
            // which the count of 2 below checks.
            Save(oApp, "OrderLayout", sPath, "Y");
            oApp.Do("activate UDO_F_Y-1 UDO_FT_Y");
            oApp.Do("activate UDO_F_Y-1 UDO_FT_Y");
            Assert.Equal("2|2\n", Query("SELECT (SELECT COUNT(*) FROM RTYP), (SELECT COUNT(*) FROM [@VVUR_Param])"));
        }

        [Fact]
        public void LayoutKey_Registers_AfterActivationsThatLeaveOtherAndUnmappedFormsAloneAndOnlyCreateTheTable()
        {
            SAPbouiCOM.Application oApp = Start();
            oApp.Do("activate Other-1 Other");
            // Activating a form that is not a UDO form creates no user table.
            Assert.Equal("", Query("SELECT name FROM sqlite_master WHERE name LIKE '@%'"));
            oApp.Do("activate UDO_F_X2-1 UDO_FT_X2");
            // A UDO form with no saved mapping creates only @VVUR_Table and registers no report
            // type.
            Assert.Equal("@VVUR_Table|0\n", Query("SELECT name, (SELECT COUNT(*) FROM RTYP) FROM sqlite_master WHERE name LIKE '@%'"));
            oApp.Do("activate UDO_F_Z-1 UDO_FT_Z");
            // The layout key on form Z, which has no mapping, must register nothing.
            // AssertRegistered's counts of 1 prove it.
            oApp.Do("layout UDO_F_Z-1");
            string sPath = WriteReport();
            Save(oApp, "InvoiceLayout", sPath, "X2");
            // UDO_F_X2-1 is still open from its activation above, so the layout key alone has to
            // register the report.
            oApp.Do("layout UDO_F_X2-1");
            AssertRegistered(oApp, sPath);
        }
    }
}
