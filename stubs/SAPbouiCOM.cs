// Stand-in for the running SAP Business One client and its UI API (SAPbouiCOM), not the maker's code.
// It draws no windows: the user's actions are read, one a line, from standard input once the add-on's
// message loop runs (see Application.Do), and a test calls Application.Current.Do directly.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace SAPbouiCOM
{
    public enum BoEventTypes { et_ITEM_PRESSED, et_FORM_ACTIVATE }
    public enum BoCreatableObjectType { cot_FormCreationParams }
    public enum BoFormBorderStyle { fbs_FixedNoTitle }
    public enum BoDataType { dt_LONG_TEXT }
    public enum BoFormItemTypes { it_BUTTON, it_STATIC, it_EDIT }

    public delegate void ItemEventHandler(string FormUID, ref ItemEvent pVal, out bool BubbleEvent);
    public delegate void LayoutKeyEventHandler(ref LayoutKeyInfo eventInfo, out bool BubbleEvent);

    public interface SboGuiApi
    {
        void Connect(string connectionString);
        Application GetApplication(int index);
    }

    public class SboGuiApiClass : SboGuiApi
    {
        Application oApplication;

        // The connection string is taken as it is; each connection is a new client session.
        public void Connect(string connectionString)
        {
            oApplication = new Application();
            Application.Current = oApplication;
            System.Windows.Forms.Application.Idle += oApplication.ReadInput;
        }

        public Application GetApplication(int index)
        {
            return oApplication;
        }
    }

    public class Company
    {
        public object GetDICompany()
        {
            // Each call gives a new DI company with no connection, so nothing works on it until
            // Connect is called. In the UI API, GetDICompany gives a DI company that is already
            // connected to the client's company.
            return new SAPbobsCOM.Company();
        }
    }

    public class Application
    {
        // The client session that the add-on connected to last.
        public static Application Current { get; internal set; }

        public Forms Forms { get; } = new Forms();
        public Company Company { get; } = new Company();

        public event ItemEventHandler ItemEvent;
        public event LayoutKeyEventHandler LayoutKeyEvent;

        public object CreateObject(BoCreatableObjectType objectType)
        {
            return new FormCreationParams();
        }

        // The message box's text is printed on standard output, and the user answers with its first button.
        public int MessageBox(string text)
        {
            Console.WriteLine(text);
            return 1;
        }

        // At the first idle moment of the message loop, takes the user's actions from standard input,
        // then closes the client, so that the add-on's Application.Run() returns.
        internal void ReadInput(object sender, EventArgs e)
        {
            System.Windows.Forms.Application.Idle -= ReadInput;
            string sLine;
            while ((sLine = Console.In.ReadLine()) != null)
            {
                try
                {
                    Do(sLine);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(sLine + ": " + ex.Message);
                }
            }
            System.Windows.Forms.Application.Exit();
        }

        // One user's action: "set FORMUID ITEMUID TEXT", "press FORMUID ITEMUID",
        // "activate FORMUID FORMTYPE", "layout FORMUID" or "show FORMUID". Throws when it can't be done.
        public void Do(string action)
        {
            string[] oWords = action.Split(new[] { ' ' }, 4);
            string sVerb = oWords[0];
            if (!(oWords.Length == 2 && (sVerb == "layout" || sVerb == "show") || oWords.Length == 3 && (sVerb == "press" || sVerb == "activate") || oWords.Length == 4 && sVerb == "set"))
            {
                throw new ArgumentException("Unknown action: " + action);
            }
            if (sVerb == "activate" && !Forms.IsOpen(oWords[1]))
            {
                Forms.AddEx(new FormCreationParams { FormType = oWords[2], UniqueID = oWords[1] }).Visible = true;
            }
            Form oForm = Forms.Item(oWords[1]);
            if (!oForm.Visible)
            {
                throw new InvalidOperationException("Form " + oForm.UniqueID + " is not shown");
            }
            if (sVerb == "set")
            {
                ((EditText)oForm.Items.Item(oWords[2]).Specific).Value = oWords[3];
            }
            else if (sVerb == "press")
            {
                oForm.Items.Item(oWords[2]);
                RaiseItemEvent(oForm, BoEventTypes.et_ITEM_PRESSED, oWords[2], true);
                RaiseItemEvent(oForm, BoEventTypes.et_ITEM_PRESSED, oWords[2], false);
            }
            else if (sVerb == "activate")
            {
                RaiseItemEvent(oForm, BoEventTypes.et_FORM_ACTIVATE, "", false);
            }
            else if (sVerb == "layout")
            {
                LayoutKeyInfo oInfo = new LayoutKeyInfo { FormUID = oForm.UniqueID };
                bool bBubble;
                LayoutKeyEvent?.Invoke(ref oInfo, out bBubble);
            }
            else
            {
                Console.WriteLine(oForm.GetAsXML());
            }
        }

        void RaiseItemEvent(Form form, BoEventTypes eventType, string itemUID, bool beforeAction)
        {
            SAPbouiCOM.ItemEvent oEvent = new SAPbouiCOM.ItemEvent { EventType = eventType, FormUID = form.UniqueID, FormTypeEx = form.TypeEx,
                FormTypeCount = form.TypeCount, ItemUID = itemUID, BeforeAction = beforeAction };
            bool bBubble;
            ItemEvent?.Invoke(form.UniqueID, ref oEvent, out bBubble);
        }
    }

    public class ItemEvent
    {
        public BoEventTypes EventType { get; set; }
        public string FormUID { get; set; }
        public string FormTypeEx { get; set; }
        public int FormTypeCount { get; set; }
        public string ItemUID { get; set; }
        public bool BeforeAction { get; set; }
    }

    public class LayoutKeyInfo
    {
        public string FormUID { get; set; }
    }

    public class FormCreationParams
    {
        public BoFormBorderStyle BorderStyle { get; set; }
        public string FormType { get; set; }
        public string UniqueID { get; set; }
    }

    public class Forms
    {
        readonly List<Form> oForms = new List<Form>();

        // The new form stays hidden until its Visible is set.
        public Form AddEx(FormCreationParams creationParams)
        {
            if (IsOpen(creationParams.UniqueID))
            {
                throw new InvalidOperationException("Form " + creationParams.UniqueID + " is already open");
            }
            Form oForm = new Form(creationParams.UniqueID, creationParams.FormType, oForms.FindAll(f => f.TypeEx == creationParams.FormType).Count + 1);
            oForms.Add(oForm);
            return oForm;
        }

        // The count-th open form of the type, counting from 1.
        public Form GetForm(string formType, int count)
        {
            List<Form> oOfType = oForms.FindAll(f => f.TypeEx == formType);
            if (count < 1 || count > oOfType.Count)
            {
                throw new ArgumentException("No form " + formType + " number " + count);
            }
            return oOfType[count - 1];
        }

        public Form Item(string uid)
        {
            Form oForm = oForms.Find(f => f.UniqueID == uid);
            if (oForm == null)
            {
                throw new ArgumentException("Form " + uid + " is not open");
            }
            return oForm;
        }

        internal bool IsOpen(string uid)
        {
            return oForms.Exists(f => f.UniqueID == uid);
        }
    }

    public class Form
    {
        internal Form(string uid, string typeEx, int typeCount)
        {
            UniqueID = uid;
            TypeEx = typeEx;
            TypeCount = typeCount;
            Items = new Items(this);
        }

        public string UniqueID { get; }
        public string TypeEx { get; }
        public int TypeCount { get; }
        public string Title { get; set; }
        public int Left { get; set; }
        public int Top { get; set; }
        public int ClientHeight { get; set; }
        public int ClientWidth { get; set; }
        public bool Visible { get; set; }
        public string ReportType { get; set; }
        public DataSources DataSources { get; } = new DataSources();
        public Items Items { get; }

        /// <summary>
        /// Does nothing in this stub. In the UI API, it enables or disables the named menu entry
        /// while this form is active.
        /// </summary>
        public void EnableMenu(string menuUID, bool enable)
        {
        }

        /// <summary>
        /// Gives only a short summary: uid, type, title, report type and each item's text or
        /// caption. The UI API's GetAsXML gives the form's full XML definition.
        /// </summary>
        public string GetAsXML()
        {
            XElement oXml = new XElement("form", new XAttribute("uid", UniqueID), new XAttribute("type", TypeEx),
                new XAttribute("title", Title ?? ""), new XAttribute("reportType", ReportType ?? ""));
            foreach (Item oItem in Items.List)
            {
                string sText = oItem.Specific is EditText ? ((EditText)oItem.Specific).Value : oItem.Specific is Button ? ((Button)oItem.Specific).Caption : ((StaticText)oItem.Specific).Caption;
                oXml.Add(new XElement("item", new XAttribute("uid", oItem.UID), new XAttribute(oItem.Specific is EditText ? "value" : "caption", sText ?? "")));
            }
            return oXml.ToString();
        }
    }

    public class DataSources
    {
        public UserDataSources UserDataSources { get; } = new UserDataSources();
    }

    public class UserDataSources
    {
        internal readonly Dictionary<string, UserDataSource> List = new Dictionary<string, UserDataSource>();

        public UserDataSource Add(string uid, BoDataType dataType, int length)
        {
            UserDataSource oSource = new UserDataSource();
            List.Add(uid, oSource);
            return oSource;
        }
    }

    public class UserDataSource
    {
        public string Value { get; set; } = "";
    }

    public class Items
    {
        readonly Form oForm;
        internal readonly List<Item> List = new List<Item>();

        internal Items(Form form)
        {
            oForm = form;
        }

        public Item Add(string uid, BoFormItemTypes itemType)
        {
            object oSpecific = itemType == BoFormItemTypes.it_BUTTON ? new Button() : itemType == BoFormItemTypes.it_STATIC ? (object)new StaticText() : new EditText(oForm);
            Item oItem = new Item(uid, oSpecific);
            List.Add(oItem);
            return oItem;
        }

        public Item Item(string uid)
        {
            Item oItem = List.Find(i => i.UID == uid);
            if (oItem == null)
            {
                throw new ArgumentException("No item " + uid + " on form " + oForm.UniqueID);
            }
            return oItem;
        }
    }

    public class Item
    {
        internal readonly string UID;

        internal Item(string uid, object specific)
        {
            UID = uid;
            Specific = specific;
        }

        public int Left { get; set; }
        public int Width { get; set; }
        public int Top { get; set; }
        public int Height { get; set; }
        public string LinkTo { get; set; }
        public bool DisplayDesc { get; set; }
        public object Specific { get; }
    }

    public class Button
    {
        public string Caption { get; set; }
    }

    public class StaticText
    {
        public string Caption { get; set; }
    }

    public class EditText
    {
        string sValue = "";

        internal EditText(Form form)
        {
            DataBind = new DataBind(form);
        }

        public DataBind DataBind { get; }

        // Once bound to a user data source, the field shows and holds that data source's value.
        public string Value
        {
            get { return DataBind.Source != null ? DataBind.Source.Value : sValue; }
            set
            {
                if (DataBind.Source != null)
                {
                    DataBind.Source.Value = value;
                }
                else
                {
                    sValue = value;
                }
            }
        }

        public string String
        {
            get { return Value; }
            set { Value = value; }
        }
    }

    public class DataBind
    {
        readonly Form oForm;
        internal UserDataSource Source;

        internal DataBind(Form form)
        {
            oForm = form;
        }

        public void SetBound(bool bound, string tableName, string alias)
        {
            Source = bound ? oForm.DataSources.UserDataSources.List[alias] : null;
        }
    }
}
