/*
 * Connects an add-on to the running SAP Business One client through the UI and DI APIs, shows a
 * small setup form, and uses what is typed there to attach Crystal report layouts to user-defined
 * object forms. Pressing Ok on the setup form stores a layout name, a report path and a form type
 * in the user table VVUR_Table. When a form whose UID contains "UDO_F_" is activated, or a layout
 * key event arrives, the form type is derived from the UID and looked up in that table. If
 * VVUR_Param has no row for that form type and the mapped file exists, AddReport creates a report
 * type and a layout, uploads the file as the layout's template and records the type code. If
 * VVUR_Param already has a row, the stored code is put back on the form. Both user tables are
 * created on first use, SetApplication must run before anything else, and the oForm and oRs fields
 * are shared and overwritten by every handler.
 */
using System;
using System.Windows.Forms;
using SAPbouiCOM;
using SAPbobsCOM;
using System.Text.RegularExpressions;
using System.IO;
using System.Xml;
using System.Resources;




namespace UDOReport
{
    /// <summary>
    /// Keeps the UI application, the DI company and two working handles, oForm and oRs, as fields.
    /// Each handler overwrites oForm and oRs instead of using locals, so they only ever refer to
    /// the form or query of the most recent call.
    /// </summary>
    public class CreateReport
    {
        /// <summary>
        /// Set once in SetApplication; every form lookup, message box and event subscription goes
        /// through it.
        /// </summary>
        SAPbouiCOM.Application SBO_Application;
        /// <summary>
        /// Holds the setup form after construction, then whichever form the last handler,
        /// AddReport, Check or ButtonClick fetched.
        /// </summary>
        SAPbouiCOM.Form oForm;
        /// <summary>
        /// Taken from the UI application's session and connected in SetApplication; all user table,
        /// metadata and report service calls use it.
        /// </summary>
        SAPbobsCOM.Company OCompany;
        /// <summary>
        /// Recordset reused for each lookup query and released after reading; a new one is
        /// requested before every query.
        /// </summary>
        SAPbobsCOM.Recordset oRs;
  
        /// <summary>
        /// Connects to the client, shows the setup form and listens for the client's events.
        /// </summary>
        public CreateReport()
        {
            // Must come first: CreateMySimpleForm and both event subscriptions dereference
            // SBO_Application, which is null until this returns.
            SetApplication();
            CreateMySimpleForm();
            oForm.Visible = true;
            // Subscribed after the setup form exists, so the Ok press on that form is handled by
            // the same item event handler as the other forms.
            SBO_Application.ItemEvent += SBO_Application_ItemEvent;
            SBO_Application.LayoutKeyEvent += LayoutKeyEvent;
        }

        /// <summary>
        /// Attaches to the client that started the add-on and then opens the DI connection that
        /// shares its session.
        /// </summary>
        public void SetApplication()
        {
            SAPbouiCOM.SboGuiApi SboGuiApi = null;
            string sConnectionString = null;

            SboGuiApi = new SAPbouiCOM.SboGuiApiClass();

            sConnectionString = "0030002C0030002C00530041005000420044005F00440061007400650076002C0050004C006F006D0056004900490056";
            // The connection string is passed to Connect exactly as written.
            SboGuiApi.Connect(sConnectionString);

            SBO_Application = SboGuiApi.GetApplication(-1);   
            // The DI company comes from the UI application rather than from separate login
            // details, so it works on whatever database the client has open.
            OCompany = (SAPbobsCOM.Company)SBO_Application.Company.GetDICompany();
            // A nonzero result means the DI connection failed; the message is shown and the add-on
            // ends, since every later data call needs the company.
            int res = OCompany.Connect();
                if (res != 0)
                {
                int errCode;
                string errMsg;
                OCompany.GetLastError(out errCode, out errMsg);
                SBO_Application.MessageBox(errMsg);
                System.Environment.Exit(1);
                }   
        }

        /// <summary>
        /// Handles two cases: activation of a user-defined object form, which sets up or restores
        /// its report type, and Ok on the setup form, which saves a mapping. The activation work,
        /// including both table checks and two queries, runs again every time such a form gains
        /// focus.
        /// </summary>
        void SBO_Application_ItemEvent(string FormUID, ref SAPbouiCOM.ItemEvent pVal, out bool BubbleEvent)
        {

            if (pVal.EventType == BoEventTypes.et_FORM_ACTIVATE && pVal.FormUID.Contains("UDO_F_"))
            {
                // Strips the trailing "-<n>" instance number, then swaps the prefix, turning a form
                // UID into its form type. For example "UDO_F_X2-1" becomes "UDO_F_X2" and then
                // "UDO_FT_X2".
                string str = Regex.Replace(FormUID, @"-\d+$", string.Empty);
                str = str.Replace("UDO_F_", "UDO_FT_");
                // Count 1 selects the first open instance of the derived form type. That instance
                // becomes oForm, whose ReportType is set below.
                oForm = SBO_Application.Forms.GetForm(str, 1);
                // On the very first activation only the mapping table and its fields are created
                // and nothing is read; the lookup in the else branch runs from the next activation
                // on.
                if (!CheckUDT("VVUR_Table"))
                {
                    string result = CreateUDtable("VVUR_Table");
                    if (result == "Done")
                    {
                        AddFields("VVUR_Table");
                    }
                }
                else
                {
                    oRs = (SAPbobsCOM.Recordset)OCompany.GetBusinessObject(BoObjectTypes.BoRecordset);
                    // Single quotes in the form type are doubled so it stays inside the SQL
                    // literal; "UDO_FT_X2" gives WHERE [U_UDOFormname]='UDO_FT_X2', the same value
                    // ButtonClick stores as "UDO_FT_" plus the typed name.
                    string strQuery = "SELECT [U_ReportPath] ,[U_LayoutName]  FROM [dbo].[@VVUR_Table] where [U_UDOFormname]='" + str.Replace("'", "''") + "'";
                    oRs.DoQuery(strQuery);
                    var strReportpath="";
                    var strLayoutname="";
                    // The body runs once either way. With rows, EoF is false and the loop ends
                    // after reading the first row. With none, the RecordCount check breaks out, so
                    // only the first matching mapping is ever used.
                    do 
                    {
                        strReportpath = oRs.Fields.Item(0).Value.ToString();
                        strLayoutname = oRs.Fields.Item(1).Value.ToString();

                        if (oRs.RecordCount == 0)
                        {
                            break;
                        }
                    } while (oRs.EoF);
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(oRs);
                    // The parameter table must exist before it is queried; if it is created here,
                    // the query below finds no rows.
                    if (!CheckUDT("VVUR_Param"))
                    {
                        string result = CreateUDtable("VVUR_Param");
                        if (result == "Done")
                        {
                            AddFields("VVUR_Param");
                        }
                    }
                    SAPbobsCOM.UserTable UDT = OCompany.UserTables.Item("VVUR_Param");
                    oRs = (SAPbobsCOM.Recordset)OCompany.GetBusinessObject(BoObjectTypes.BoRecordset);
                    // Counts parameter rows per type code for this form type; two rows both
                    // holding type code "RT05" come back as one row with count 2 and "RT05".
                    string strQuery1 = "SELECT  COUNT(U_FormName) ,[U_TypeCode] FROM [dbo].[@VVUR_Param] where U_FormName = '" + str.Replace("'", "''") + "' group by [U_TypeCode]";
                    oRs.DoQuery(strQuery1);
                    string countFormname = "";
                    string countTypecode = "";
                    // A grouped COUNT is at least 1 for every group it returns, so the first row
                    // read sets countFormname to "Error" and keeps that group's type code. Here
                    // "Error" is a flag meaning the form already has a report type, not a failure.
                    do
                    {
                        countFormname = oRs.Fields.Item(0).Value.ToString();
                        countTypecode = oRs.Fields.Item(1).Value.ToString();
                        int checkcountFormname = int.Parse(countFormname);
                        if (checkcountFormname != 0)
                        {
                            countFormname = "Error";
                            break;
                        }
                        // An exception from MoveNext ends the loop instead of escaping the event
                        // handler.
                        try
                        {
                            oRs.MoveNext();
                        }
                        catch (Exception)
                        {
                            break;
                        }
                    } while (!oRs.EoF);
                    // A new report type, layout and template are registered only when no parameter
                    // row exists for this form type and VVUR_Table maps it to an existing report
                    // file. A stored type code is reapplied, so re-activating a form does not
                    // register a second type.
                    if (countFormname != "Error" && File.Exists(strReportpath))
                    {
                        AddReport(str, strLayoutname, strReportpath);
                    }
                    else if (countFormname == "Error")
                    {
                        oForm.ReportType = countTypecode;
                    }
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(oRs);
                }

            }
            // Ok on the setup form saves its mapping while the form is still open.
            if (pVal.EventType == BoEventTypes.et_ITEM_PRESSED && pVal.BeforeAction && pVal.ItemUID == "1" && pVal.FormTypeEx == "UDOReport.VVUR")
            {
                // FormTypeCount identifies which open instance of the setup form was pressed, and
                // BeforeAction means the values are read before the client acts on the press.
                ButtonClick(pVal.FormTypeCount);
            }

            // Set on every path, so the add-on never stops the client's own handling of any item
            // event.
            BubbleEvent = true;
        }

        /// <summary>
        /// Repeats the activation logic of the item event handler for the form named in eventInfo,
        /// but without the "UDO_F_" check. Any form raising a layout key event is therefore mapped
        /// in the same way.
        /// </summary>
        private void LayoutKeyEvent(ref SAPbouiCOM.LayoutKeyInfo eventInfo, out bool BubbleEvent)
        {
            // The same UID-to-type conversion as on activation: "UDO_F_X2-3" becomes "UDO_FT_X2".
            string str = Regex.Replace(eventInfo.FormUID, @"-\d+$", string.Empty);
            str = str.Replace("UDO_F_", "UDO_FT_");
            oForm = SBO_Application.Forms.GetForm(str, 1);
            if (!CheckUDT("VVUR_Table"))
            {
                string result = CreateUDtable("VVUR_Table");
                if (result == "Done")
                {
                    AddFields("VVUR_Table");
                }
            }
            else
            {
                SAPbobsCOM.UserTable UDT = OCompany.UserTables.Item("VVUR_Table");
                oRs = (SAPbobsCOM.Recordset)OCompany.GetBusinessObject(BoObjectTypes.BoRecordset);
                string strQuery = "SELECT [U_ReportPath] ,[U_LayoutName]  FROM [dbo].[@VVUR_Table] where [U_UDOFormname]='" + str.Replace("'", "''") + "'";
                oRs.DoQuery(strQuery);
                var strReportpath = "";
                var strLayoutname = "";
                // Runs once for the same reasons as in the activation branch; only the first
                // mapping row is read.
                do
                {
                    strReportpath = oRs.Fields.Item(0).Value.ToString();
                    strLayoutname = oRs.Fields.Item(1).Value.ToString();
                    if (oRs.RecordCount == 0)
                    {
                        break;
                    }
                } while (oRs.EoF);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(UDT);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(oRs);
                if (!CheckUDT("VVUR_Param"))
                {
                    string result = CreateUDtable("VVUR_Param");
                    if (result == "Done")
                    {
                        AddFields("VVUR_Param");
                    }
                }
                SAPbobsCOM.UserTable UDT1 = OCompany.UserTables.Item("VVUR_Param");
                oRs = (SAPbobsCOM.Recordset)OCompany.GetBusinessObject(BoObjectTypes.BoRecordset);
                string strQuery1 = "SELECT  COUNT(U_FormName) ,[U_TypeCode] FROM [dbo].[@VVUR_Param] where U_FormName = '" + str.Replace("'", "''") + "' group by [U_TypeCode]";
                oRs.DoQuery(strQuery1);
                string countFormname = "";
                string countTypecode = "";
                // As on activation, any returned group sets the "Error" flag and keeps its type
                // code.
                do
                {
                    countFormname = oRs.Fields.Item(0).Value.ToString();
                    countTypecode = oRs.Fields.Item(1).Value.ToString();
                    int checkcountFormname = int.Parse(countFormname);
                    if (checkcountFormname != 0)
                    {
                        countFormname = "Error";
                        break;
                    }
                    try
                    {
                        oRs.MoveNext();
                    }
                    catch (Exception)
                    {
                        break;
                    }
                } while (!oRs.EoF);
                // A new report type is registered only when no parameter row exists and the mapped
                // file is present; an existing row restores its type code instead.
                if (countFormname != "Error" && File.Exists(strReportpath))
                {
                    AddReport(str, strLayoutname, strReportpath);
                }
                else if (countFormname == "Error")
                {
                    oForm.ReportType = countTypecode;
                }
                System.Runtime.InteropServices.Marshal.ReleaseComObject(UDT1);
            }
            BubbleEvent = true;
        }

        /// <summary>
        /// Builds the setup form in code: three labels, three edit fields bound to user data
        /// sources, and buttons "1" and "2". The item event handler and ButtonClick depend on the
        /// form type and on the item UIDs "1", "EditText1", "EditText2" and "EditText3" set here,
        /// so renaming any of them breaks saving.
        /// </summary>
        public void CreateMySimpleForm()
        {
            //Creating Items at RunTime
            SAPbouiCOM.Item oItem = null;
            SAPbouiCOM.Button oButton = null;
            SAPbouiCOM.StaticText oStaticText = null;
            SAPbouiCOM.EditText oEditText = null;


            //1. Setting the Form Creation Parameteres

            SAPbouiCOM.FormCreationParams oCreationPackage = null;
            oCreationPackage = (SAPbouiCOM.FormCreationParams)SBO_Application.CreateObject(SAPbouiCOM.BoCreatableObjectType.cot_FormCreationParams);
            oCreationPackage.BorderStyle = SAPbouiCOM.BoFormBorderStyle.fbs_FixedNoTitle;
            // Must equal the type tested in the item event handler and passed to GetForm in
            // ButtonClick.
            oCreationPackage.FormType = "UDOReport.VVUR";
            oCreationPackage.UniqueID = "Form1";


            //2. Adding a Form Object based on the Creation Parameters

            oForm = SBO_Application.Forms.AddEx(oCreationPackage);


            //3. Adding a DataSource
            oForm.DataSources.UserDataSources.Add("EditSource", SAPbouiCOM.BoDataType.dt_LONG_TEXT, 20);
            oForm.DataSources.UserDataSources.Add("EditSource2", SAPbouiCOM.BoDataType.dt_LONG_TEXT, 20);
            oForm.DataSources.UserDataSources.Add("EditSource3", SAPbouiCOM.BoDataType.dt_LONG_TEXT, 20);


            //4. Setting the form properties

            //Setting the form attributes
            oForm.Title = "Form1";
            // This is the same menu ID that AddReport stores as the report type's MenuID.
            oForm.EnableMenu("2048", true);

            //Set the location of the form - optional


            oForm.Left = 400;
            oForm.Top = 150;

            //setting the size of the form
            oForm.ClientHeight = 100;
            oForm.ClientWidth = 350;


            //5. Adding Items on the form - set their propeties
            //adding the buttons

            //Adding the "OK" button
            oItem = oForm.Items.Add("1", SAPbouiCOM.BoFormItemTypes.it_BUTTON);
            oItem.Left = 6;
            oItem.Width = 65;
            oItem.Top = 70;
            oItem.Height = 19;
            //Button item requires us to cast the specific as a button
            oButton = ((SAPbouiCOM.Button)(oItem.Specific));
            oButton.Caption = "Ok";

            //Adding the "Cancel" button
            oItem = oForm.Items.Add("2", SAPbouiCOM.BoFormItemTypes.it_BUTTON);
            oItem.Left = 75;
            oItem.Width = 65;
            oItem.Top = 70;
            oItem.Height = 19;
            //Button item requires us to cast the specific as a button
            oButton = ((SAPbouiCOM.Button)(oItem.Specific));
            oButton.Caption = "Cancel";

            //Adding the static Text
            oItem = oForm.Items.Add("StaticTxt1", SAPbouiCOM.BoFormItemTypes.it_STATIC);
            oItem.Left = 7;
            oItem.Width = 148;
            oItem.Top = 8;
            oItem.Height = 14;
            // LinkTo ties each label to the edit field it names.
            oItem.LinkTo = "EditText1";
            //Static text item requires us to cast the specific as a StaticText
            oStaticText = ((SAPbouiCOM.StaticText)(oItem.Specific));
            oStaticText.Caption = "Layout Name";


            oItem = oForm.Items.Add("StaticTxt2", SAPbouiCOM.BoFormItemTypes.it_STATIC);
            oItem.Left = 7;
            oItem.Width = 148;
            oItem.Top = 26;
            oItem.Height = 14;
            oItem.LinkTo = "EditText2";
            //Static text item requires us to cast the specific as a StaticText
            oStaticText = ((SAPbouiCOM.StaticText)(oItem.Specific));
            oStaticText.Caption = "Report Path";

            oItem = oForm.Items.Add("StaticTxt3", SAPbouiCOM.BoFormItemTypes.it_STATIC);
            oItem.Left = 7;
            oItem.Width = 148;
            oItem.Top = 44;
            oItem.Height = 14;
            oItem.LinkTo = "EditText3";
            //Static text item requires us to cast the specific as a StaticText
            oStaticText = ((SAPbouiCOM.StaticText)(oItem.Specific));
            oStaticText.Caption = "UDO Form Name";

            oItem = oForm.Items.Add("EditText1", SAPbouiCOM.BoFormItemTypes.it_EDIT);
            oItem.Left = 120;
            oItem.Width = 180;
            oItem.Top = 8;
            oItem.Height = 14;
            //Edit text item requires us to cast the specific as an EdiText.
            oEditText = ((SAPbouiCOM.EditText)(oItem.Specific));
            //Binding it to the datasource
            oEditText.DataBind.SetBound(true, "", "EditSource");
            oEditText.String = "";

            oItem = oForm.Items.Add("EditText2", SAPbouiCOM.BoFormItemTypes.it_EDIT);
            oItem.Left = 120;
            oItem.Width = 180;
            oItem.Top = 26;
            oItem.Height = 14;
            //Edit text item requires us to cast the specific as an EdiText.
            oEditText = ((SAPbouiCOM.EditText)(oItem.Specific));
            //Binding it to the datasource
            oEditText.DataBind.SetBound(true, "", "EditSource2");
            oEditText.String = "";

            oItem = oForm.Items.Add("EditText3", SAPbouiCOM.BoFormItemTypes.it_EDIT);
            oItem.Left = 120;
            oItem.Width = 180;
            oItem.Top = 44;
            oItem.Height = 14;
            //Edit text item requires us to cast the specific as an EdiText.
            oEditText = ((SAPbouiCOM.EditText)(oItem.Specific));
            //Binding it to the datasource
            oEditText.DataBind.SetBound(true, "", "EditSource3");
            oEditText.String = "";
            oItem.DisplayDesc = true;

            // These are the wrappers last held by each variable; earlier ones were overwritten by
            // reassignment.
            System.Runtime.InteropServices.Marshal.ReleaseComObject(oItem);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(oButton);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(oEditText);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(oStaticText);
        }
        //This method saves the form as an xml file in the parent folder of the startup path
        private void SaveAsXML()
        {
            XmlDocument xmldoc = null;            
            xmldoc = new XmlDocument();
            string xmlstr = null;
            xmlstr = oForm.GetAsXML();
            xmldoc.LoadXml(xmlstr);
            string path = null;
            //Setting the path to the parent directory of the startup path
            path = System.IO.Directory.GetParent(System.Windows.Forms.Application.StartupPath).ToString();
            xmldoc.Save(path + "\\" + "MySimpleForm.xml");
        }

        /// <summary>
        /// Registers a report type and a Crystal layout, makes the layout the type's default,
        /// uploads the report file as that layout's template, then assigns the type to the form and
        /// records it in VVUR_Param. The order is forced: the layout needs the type's code, and the
        /// template upload needs the layout's code. Every path that returns gives 1.
        /// </summary>
        public int AddReport(string formname, string AddonName, string reportpath)
        {
            //create a report type
            SAPbobsCOM.ReportTypesService oReportTypesService = (SAPbobsCOM.ReportTypesService)OCompany.GetCompanyService().GetBusinessService(ServiceTypes.ReportTypesService);
            SAPbobsCOM.ReportType reportType = (SAPbobsCOM.ReportType)oReportTypesService.GetDataInterface(ReportTypesServiceDataInterfaces.rtsReportType);
            // The handlers pass the mapped layout name as AddonName, so it also becomes the type
            // name and the add-on form type.
            reportType.TypeName = AddonName;
            reportType.AddonName = AddonName;
            reportType.AddonFormType = AddonName;
            reportType.MenuID = "2048";
            SAPbobsCOM.ReportTypeParams reportTypeParams = oReportTypesService.AddReportType(reportType);

            //create a report layout
            SAPbobsCOM.ReportLayoutsService oReportLayoutsService = (SAPbobsCOM.ReportLayoutsService)OCompany.GetCompanyService().GetBusinessService(ServiceTypes.ReportLayoutsService);
            SAPbobsCOM.ReportLayout reportLayout = (SAPbobsCOM.ReportLayout)oReportLayoutsService.GetDataInterface(SAPbobsCOM.ReportLayoutsServiceDataInterfaces.rlsdiReportLayout);
            reportLayout.Author = OCompany.UserName;
            reportLayout.Category = ReportLayoutCategoryEnum.rlcCrystal;
            // Every ".rpt" in the path is removed, and the directory part is kept, so
            // "C:\r\inv.rpt" becomes "C:\r\inv".
            reportLayout.Name = reportpath.Replace(".rpt","");
            // Links the new layout to the type just created; AddReportLayout returns the layout
            // code used below.
            reportLayout.TypeCode = reportTypeParams.TypeCode;
            SAPbobsCOM.ReportLayoutParams reportLayoutParams = oReportLayoutsService.AddReportLayout(reportLayout);
            // The type is fetched again so its default layout can be set and saved; reportType now
            // refers to this fetched copy.
            reportType = oReportTypesService.GetReportType(reportTypeParams);
            reportType.DefaultReportLayout = reportLayoutParams.LayoutCode;
            oReportTypesService.UpdateReportType(reportType);

            //set the report template
            SAPbobsCOM.BlobParams blobParams = (SAPbobsCOM.BlobParams)OCompany.GetCompanyService().GetDataInterface(SAPbobsCOM.CompanyServiceDataInterfaces.csdiBlobParams);
            // The blob target is the Template column of the RDOC row whose DocCode is the new
            // layout's code.
            blobParams.Table = "RDOC";
            blobParams.Field = "Template";
            SAPbobsCOM.BlobTableKeySegment oKeySegment = blobParams.BlobTableKeySegments.Add();
            oKeySegment.Name = "DocCode";
            oKeySegment.Value = reportLayoutParams.LayoutCode;
            System.IO.FileStream oFile;
            // FileMode.Open throws if the file is missing; both handlers check File.Exists before
            // calling.
            oFile = new System.IO.FileStream(reportpath, System.IO.FileMode.Open);
            //get file size
            int iBlobSize = (int)oFile.Length;
            Byte[] FileBuffer = new Byte[iBlobSize];
            //read buffer
            oFile.Read(FileBuffer, 0, iBlobSize);
            oFile.Dispose();
            //prepere image to upload
            SAPbobsCOM.Blob imageBlob = (SAPbobsCOM.Blob)OCompany.GetCompanyService().GetDataInterface(SAPbobsCOM.CompanyServiceDataInterfaces.csdiBlob);
            // The bytes are sent base64-encoded as the blob content; a 3000-byte file becomes a
            // 4000-character string.
            string base64String = System.Convert.ToBase64String(FileBuffer, 0, iBlobSize);
            imageBlob.Content = base64String;
            OCompany.GetCompanyService().SetBlob(blobParams, imageBlob);

            //get the form unique ID, retrying while the form cannot be found yet

            while (true)
            {
                try
                {
                    oForm = SBO_Application.Forms.GetForm(formname, 1);
                    break;
                }
                catch (Exception)
                {
                }
            }
            // The new type code is placed on the form and then read back from it into U_TypeCode
            // below.
            oForm.ReportType = reportType.TypeCode;



            // Ensures the parameter table exists before a row is written to it.
            if (!CheckUDT("VVUR_Param"))
            {
                string result = CreateUDtable("VVUR_Param");
                if (result == "Done")
                {
                    AddFields("VVUR_Param");
                }
            }
            SAPbobsCOM.UserTable oUserTable;
            oUserTable = OCompany.UserTables.Item("VVUR_Param");
            // The form name keys the row: one row per form, however long or shared its report path.
            oUserTable.Code = formname;
            oUserTable.Name = AddonName;
            oUserTable.UserFields.Fields.Item("U_ReportName").Value = reportLayout.Name;
            // U_TypeCode is declared with size 6 in AddFields.
            oUserTable.UserFields.Fields.Item("U_TypeCode").Value = oForm.ReportType;
            oUserTable.UserFields.Fields.Item("U_FormName").Value = formname;
            oUserTable.Add();
            System.Runtime.InteropServices.Marshal.ReleaseComObject(oReportTypesService);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(oReportLayoutsService);


            System.Runtime.InteropServices.Marshal.ReleaseComObject(reportType);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(reportTypeParams);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(imageBlob);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(blobParams);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(oKeySegment);
            


            return 1;
            
        }

        /// <summary>
        /// Returns whether a form with this unique ID is open, treating any exception from the
        /// lookup as "not open". When the form is found, oForm is replaced as a side effect.
        /// </summary>
        private bool Check(string formuid)
        {
            bool retval = false;

            try
            {
                oForm = SBO_Application.Forms.Item(formuid);
                retval = true;
            }
            catch (Exception)
            {
                retval = false;
            }
            return retval;
        }

        /// <summary>
        /// Tests existence by looking the table up; an exception means it is missing. The returned
        /// object is released at once, since only the yes or no answer is needed.
        /// </summary>
        public bool CheckUDT(string UDT)
        {
            SAPbobsCOM.UserTable oUserTable;
            bool retval = false;
            try
            {
                oUserTable = OCompany.UserTables.Item(UDT);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(oUserTable);
                retval = true;
            }
            catch (Exception)
            {
                retval = false;
            }
            return retval;
        }

        /// <summary>
        /// Creates a user table described as "&lt;name&gt; Table". It returns "Done" on success, or
        /// "error number" followed by the code, so a result of 5 gives "error number5". Callers add
        /// fields only on the exact string "Done".
        /// </summary>
        public string CreateUDtable(string tablename)
        {
            SAPbobsCOM.UserTablesMD oUserTablesMD = (SAPbobsCOM.UserTablesMD)OCompany.GetBusinessObject(BoObjectTypes.oUserTables);
            oUserTablesMD.TableName = tablename;
            oUserTablesMD.TableDescription = tablename + " Table";

            int res = oUserTablesMD.Add();
            if (res != 0)
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(oUserTablesMD);
                return "error number" + res;
            }
            else
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(oUserTablesMD);
                return "Done";
            }
        }
        /// <summary>
        /// Adds three alphanumeric fields, chosen by table name: ReportPath, LayoutName and
        /// UDOFormname for VVUR_Table, and ReportName, TypeCode and FormName for any other name.
        /// Each field is added only if the previous one succeeded. "Done" is returned once the
        /// first field is added, and "error number" plus the code only when the first Add fails.
        /// </summary>
        public string AddFields(string tablename)
        {
            SAPbobsCOM.UserFieldsMD oUserFieldMD = (SAPbobsCOM.UserFieldsMD)OCompany.GetBusinessObject(BoObjectTypes.oUserFields);
            if(tablename=="VVUR_Table")
            {
                // User tables are addressed with a leading "@", matching the [@VVUR_Table] and
                // [@VVUR_Param] names in the queries.
                oUserFieldMD.TableName = "@" + tablename;
                oUserFieldMD.Size = 120;
                oUserFieldMD.EditSize = 120;
                oUserFieldMD.Type = BoFieldTypes.db_Alpha;
                oUserFieldMD.Name = "ReportPath";
                oUserFieldMD.Description = "ReportPath";
                int retval;
                retval = oUserFieldMD.Add();
                if (retval == 0)
                {
                    //for layaoutname
                    oUserFieldMD.Size = 120;
                    oUserFieldMD.EditSize = 120;
                    oUserFieldMD.Type = BoFieldTypes.db_Alpha;
                    oUserFieldMD.Name = "LayoutName";
                    oUserFieldMD.Description = "LayoutName";
                    retval = oUserFieldMD.Add();
                    if (retval == 0)
                    {
                        //for UDOFormname
                        oUserFieldMD.Size = 120;
                        oUserFieldMD.EditSize = 120;
                        oUserFieldMD.Type = BoFieldTypes.db_Alpha;
                        oUserFieldMD.Name = "UDOFormname";
                        oUserFieldMD.Description = "UDOFormname";
                        retval = oUserFieldMD.Add();
                    }
                    // The metadata object is released whichever field failed, so later metadata
                    // calls are not blocked.
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(oUserFieldMD);
                    return "Done";
                }
                System.Runtime.InteropServices.Marshal.ReleaseComObject(oUserFieldMD);
                return "error number" + retval;
            }
            else
            {
                oUserFieldMD.TableName = "@" + tablename;
                oUserFieldMD.Size = 120;
                oUserFieldMD.EditSize = 120;
                oUserFieldMD.Type = BoFieldTypes.db_Alpha;
                oUserFieldMD.Name = "ReportName";
                oUserFieldMD.Description = "ReportName";
                int retval;
                retval = oUserFieldMD.Add();
                if (retval == 0)
                {
                    //for TypeCode
                    oUserFieldMD.Size = 6;
                    oUserFieldMD.EditSize = 6;
                    oUserFieldMD.Type = BoFieldTypes.db_Alpha;
                    oUserFieldMD.Name = "TypeCode";
                    oUserFieldMD.Description = "TypeCode";
                    retval = oUserFieldMD.Add();
                    if (retval == 0)
                    {
                        //for FormName
                        oUserFieldMD.Size = 120;
                        oUserFieldMD.EditSize = 120;
                        oUserFieldMD.Type = BoFieldTypes.db_Alpha;
                        oUserFieldMD.Name = "FormName";
                        oUserFieldMD.Description = "FormName";
                        retval = oUserFieldMD.Add();
                    }
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(oUserFieldMD);
                    return "Done";
                }
                System.Runtime.InteropServices.Marshal.ReleaseComObject(oUserFieldMD);
                return "error number" + retval;
            }

        }

        /// <summary>
        /// Reads the three entries from the pressed setup form instance and saves them as one row
        /// in VVUR_Table, creating the table on first use. The UDO name is stored with "UDO_FT_"
        /// prepended, so typing "X2" stores "UDO_FT_X2", the form type the event handlers derive
        /// and look up.
        /// </summary>
        public void ButtonClick(int count)
        {
            // Count picks the instance whose Ok was pressed, so several open setup forms each save
            // their own values.
            oForm = SBO_Application.Forms.GetForm("UDOReport.VVUR", count);
            SAPbouiCOM.EditText oEditText = ((SAPbouiCOM.EditText)(oForm.Items.Item("EditText1").Specific));
            string strlayoutname = oEditText.Value;
            oEditText = ((SAPbouiCOM.EditText)(oForm.Items.Item("EditText2").Specific));
            string strreportpath = oEditText.Value;
            oEditText = ((SAPbouiCOM.EditText)(oForm.Items.Item("EditText3").Specific));
            string udoname = oEditText.Value;
            System.Runtime.InteropServices.Marshal.ReleaseComObject(oEditText);
            // Creates the table and its fields if needed, so the Item lookup below can find it on
            // the first save.
            if (!CheckUDT("VVUR_Table"))
            {
                string result = CreateUDtable("VVUR_Table");
                if (result == "Done")
                {
                    AddFields("VVUR_Table");
                }
            }
            SAPbobsCOM.UserTable UDT = OCompany.UserTables.Item("VVUR_Table");
            // The layout name becomes the row key, so saving the same layout name twice makes Add
            // fail, and the user is shown why.
            UDT.Code = strlayoutname;
            UDT.Name = strlayoutname;
            UDT.UserFields.Fields.Item("U_ReportPath").Value = strreportpath;
            UDT.UserFields.Fields.Item("U_LayoutName").Value = strlayoutname;
            // The event handlers look rows up by this exact value, so the prefix must match the
            // "UDO_F_" to "UDO_FT_" conversion they apply.
            UDT.UserFields.Fields.Item("U_UDOFormname").Value = "UDO_FT_"+udoname;
            int retval = UDT.Add();
            if (retval != 0)
            {
                int errCode;
                string errMsg;
                OCompany.GetLastError(out errCode, out errMsg);
                SBO_Application.MessageBox(errMsg);
            }
            System.Runtime.InteropServices.Marshal.ReleaseComObject(UDT);
        }


    }
}
