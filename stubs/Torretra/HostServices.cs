// Stand-in for the host server (not available here): the services that the integration asks the
// host for. Each one prints what it is given and keeps it; the SAP system behind the export service
// cannot be had, so the export is kept and numbered, and no mail leaves this machine.
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;
using Torretra.Core.Configuration;
using Torretra.MWS.Common.Interfaces;
using Torretra.MWS.Common.RelationalModel.Interfaces;
using Torretra.MWS.Common.Services.Interfaces;
using Torretra.MWS.Server.Core;
using Torretra.SAPIntegration.Interfaces;

namespace Torretra.MWS.Common.Interfaces
{
    public enum ChangeTypes
    {
        INSERTED,
        DELETED,
        MODIFIED
    }

    public interface IHistoryService
    {
        void SaveHistory(ChildHistoryItem item);

        string GetChildName(IClassView classView, DataRow row);

        string GetChildNo(IClassView classView, DataRow row);
    }

    public interface IRangeService
    {
        void RefreshRangesData();
    }

    public interface IStringResourceService
    {
        string GetString(string id);
    }

    /// <summary>
    /// One change of an object, or of a child object within its owner, to keep in the history.
    /// </summary>
    public class ChildHistoryItem
    {
        #region Constructors and Destructors

        public ChildHistoryItem(string className, string attributeName, int objectID, int historyID, object oldValue, object newValue,
            string childClassName, int childID, string childName, ChangeTypes changeType, string objectNo, string objectName, string childNo,
            string comment)
        {
            this.ClassName = className;
            this.AttributeName = attributeName;
            this.ObjectID = objectID;
            this.OldValue = oldValue;
            this.NewValue = newValue;
            this.ChildClassName = childClassName;
            this.ChildID = childID;
            this.ChildName = childName;
            this.ChangeType = changeType;
            this.ObjectNo = objectNo;
            this.ObjectName = objectName;
            this.ChildNo = childNo;
        }

        #endregion

        #region Public Properties

        public string ClassName { get; private set; }

        public string AttributeName { get; private set; }

        public int ObjectID { get; private set; }

        public object OldValue { get; private set; }

        public object NewValue { get; private set; }

        public string ChildClassName { get; private set; }

        public int ChildID { get; private set; }

        public string ChildName { get; private set; }

        public ChangeTypes ChangeType { get; private set; }

        public string ObjectNo { get; private set; }

        public string ObjectName { get; private set; }

        public string ChildNo { get; private set; }

        #endregion

        #region Public Methods

        public override string ToString()
        {
            return string.Format("{0} {1} {2} no {3} '{4}' {5}: [{6}] -> [{7}] child {8} {9} no {10} '{11}'", this.ChangeType, this.ClassName, this.ObjectID,
                this.ObjectNo, this.ObjectName, this.AttributeName, this.OldValue, this.NewValue, this.ChildClassName, this.ChildID, this.ChildNo, this.ChildName);
        }

        #endregion
    }

    /// <summary>
    /// Prints and keeps each history item; a row's number and name are its values in the columns
    /// that the model names for its class.
    /// </summary>
    public class HistoryService : IHistoryService
    {
        #region Fields

        private readonly List<ChildHistoryItem> items = new List<ChildHistoryItem>();

        #endregion

        #region Public Properties

        /// <summary>
        /// The items saved so far.
        /// </summary>
        public ChildHistoryItem[] Items
        {
            get
            {
                lock (this.items)
                {
                    return this.items.ToArray();
                }
            }
        }

        #endregion

        #region IHistoryService Members

        public void SaveHistory(ChildHistoryItem item)
        {
            lock (this.items)
            {
                this.items.Add(item);
            }

            Console.WriteLine("History: " + item);
        }

        public string GetChildName(IClassView classView, DataRow row)
        {
            return GetValue(row, ((ClassView)classView).NameAttribute);
        }

        public string GetChildNo(IClassView classView, DataRow row)
        {
            return GetValue(row, ((ClassView)classView).NumberAttribute);
        }

        #endregion

        #region Private Methods

        private static string GetValue(DataRow row, string columnName)
        {
            return row.Table.Columns.Contains(columnName) ? Convert.ToString(row[columnName]) : string.Empty;
        }

        #endregion
    }

    /// <summary>
    /// Prints and counts each refresh of the number ranges.
    /// </summary>
    public class RangeService : IRangeService
    {
        #region Fields

        private int refreshCount;

        #endregion

        #region Public Properties

        public int RefreshCount
        {
            get { return this.refreshCount; }
        }

        #endregion

        #region IRangeService Members

        public void RefreshRangesData()
        {
            System.Threading.Interlocked.Increment(ref this.refreshCount);
            Console.WriteLine("Ranges: data refreshed");
        }

        #endregion
    }

    /// <summary>
    /// The texts of the StringResources element of the configuration, by their ID attribute.
    /// </summary>
    public class StringResourceService : IStringResourceService
    {
        #region IStringResourceService Members

        /// <summary>
        /// The text with that id, empty when unknown.
        /// </summary>
        public string GetString(string id)
        {
            XmlElement resources = ConfigTree.GetInstance().GetElement("StringResources");
            if (resources != null)
            {
                foreach (XmlElement resource in resources.GetElementsByTagName("String"))
                {
                    if (resource.GetAttribute("ID") == id)
                    {
                        return resource.InnerText;
                    }
                }
            }

            return string.Empty;
        }

        #endregion
    }
}

namespace Torretra.MWS.Common.Services.Interfaces
{
    public interface IMailService
    {
        void SendMail(string to, string body, string subject);
    }

    /// <summary>
    /// Prints and keeps each mail; no mail leaves this machine.
    /// </summary>
    public class MailService : IMailService
    {
        #region Fields

        private readonly List<string> mails = new List<string>();

        #endregion

        #region Public Properties

        /// <summary>
        /// The mails sent so far, each as "To: ...", "Subject: ..." and the body on lines of their own.
        /// </summary>
        public string[] Mails
        {
            get
            {
                lock (this.mails)
                {
                    return this.mails.ToArray();
                }
            }
        }

        #endregion

        #region IMailService Members

        public void SendMail(string to, string body, string subject)
        {
            string mail = string.Format("To: {0}{3}Subject: {1}{3}{2}", to, subject, body, Environment.NewLine);
            lock (this.mails)
            {
                this.mails.Add(mail);
            }

            Console.WriteLine("Mail: " + mail);
        }

        #endregion
    }
}

namespace Torretra.SAPIntegration.Interfaces
{
    public interface ISAPDataExchangeService
    {
        object ExportDocument(DataSet document);
    }

    /// <summary>
    /// The SAP system cannot be had: prints and keeps each document and answers its sequence number.
    /// </summary>
    public class SAPDataExchangeService : ISAPDataExchangeService
    {
        #region Fields

        private readonly List<DataSet> documents = new List<DataSet>();

        #endregion

        #region ISAPDataExchangeService Members

        public object ExportDocument(DataSet document)
        {
            int number;
            lock (this.documents)
            {
                this.documents.Add(document);
                number = this.documents.Count;
            }

            Console.WriteLine("SAP export: document {0} ({1})", number, document.DataSetName);
            return number;
        }

        #endregion
    }
}
