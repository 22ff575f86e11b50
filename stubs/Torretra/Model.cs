// Stand-in for the host server (not available here): its relational business model, read from the
// Model element of the host configuration.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using Torretra.MWS.Common.RelationalModel.Interfaces;

namespace Torretra.MWS.Common.RelationalModel.Interfaces
{
    public interface IModel
    {
        string[] GetClassNamesForTable(string tableName);

        IClassView GetClass(string className);

        ICollection GetRelationAttributes(string relationName);
    }

    public interface IModelManagerOwner
    {
        IModel GetCurrentModel();
    }

    public interface IClassView
    {
        string Name { get; }

        string TableName { get; }

        bool IsAbstract { get; }

        bool SupportsHistory { get; }

        AttributeCollection Attributes { get; }
    }

    public interface IAttribute
    {
        string Name { get; }

        bool SupportsHistory { get; }
    }

    /// <summary>
    /// The attributes of a class, found by name whatever its case, as SQL column names are.
    /// </summary>
    public class AttributeCollection : KeyedCollection<string, IAttribute>
    {
        #region Constructors and Destructors

        public AttributeCollection()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        #endregion

        #region Protected Methods

        protected override string GetKeyForItem(IAttribute item)
        {
            return item.Name;
        }

        #endregion
    }

    /// <summary>
    /// A pair of attributes that a relation joins: ClassAttributeName1 of the parent class to
    /// ClassAttributeName2 of the child class.
    /// </summary>
    public class RelationAttribute
    {
        #region Constructors and Destructors

        public RelationAttribute(string classAttributeName1, string classAttributeName2)
        {
            this.ClassAttributeName1 = classAttributeName1;
            this.ClassAttributeName2 = classAttributeName2;
        }

        #endregion

        #region Public Properties

        public string ClassAttributeName1 { get; private set; }

        public string ClassAttributeName2 { get; private set; }

        #endregion
    }
}

namespace Torretra.MWS.Server.Core
{
    /// <summary>
    /// The model of the configuration: Class elements (Name, Table, Abstract, SupportsHistory, the
    /// NumberAttribute and NameAttribute that give a row's number and name) with their Attribute
    /// elements, and Relation elements with the attribute pairs they join.
    /// </summary>
    public class Model : IModel
    {
        #region Fields

        private readonly List<ClassView> classes = new List<ClassView>();

        private readonly Dictionary<string, ArrayList> relations = new Dictionary<string, ArrayList>();

        #endregion

        #region Constructors and Destructors

        public Model(XmlElement element)
        {
            foreach (XmlElement classElement in element.SelectNodes("Class"))
            {
                this.classes.Add(new ClassView(classElement));
            }

            foreach (XmlElement relationElement in element.SelectNodes("Relation"))
            {
                ArrayList attributes = new ArrayList();
                foreach (XmlElement pair in relationElement.SelectNodes("Attribute"))
                {
                    attributes.Add(new RelationAttribute(pair.GetAttribute("Name1"), pair.GetAttribute("Name2")));
                }

                this.relations[relationElement.GetAttribute("Name")] = attributes;
            }
        }

        #endregion

        #region IModel Members

        public string[] GetClassNamesForTable(string tableName)
        {
            List<string> names = new List<string>();
            foreach (ClassView classView in this.classes)
            {
                if (string.Equals(classView.TableName, tableName, StringComparison.OrdinalIgnoreCase))
                {
                    names.Add(classView.Name);
                }
            }

            return names.ToArray();
        }

        /// <summary>
        /// Throws for a class that the model does not have.
        /// </summary>
        public IClassView GetClass(string className)
        {
            foreach (ClassView classView in this.classes)
            {
                if (classView.Name == className)
                {
                    return classView;
                }
            }

            throw new ArgumentException(string.Format("Unknown class [{0}]", className));
        }

        /// <summary>
        /// The relation's RelationAttribute pairs, null for an unknown relation.
        /// </summary>
        public ICollection GetRelationAttributes(string relationName)
        {
            ArrayList attributes;
            return this.relations.TryGetValue(relationName, out attributes) ? attributes : null;
        }

        #endregion
    }

    public class ClassView : IClassView
    {
        #region Fields

        private readonly AttributeCollection attributes = new AttributeCollection();

        #endregion

        #region Constructors and Destructors

        public ClassView(XmlElement element)
        {
            this.Name = element.GetAttribute("Name");
            this.TableName = element.GetAttribute("Table");
            this.IsAbstract = element.GetAttribute("Abstract") == "true";
            this.SupportsHistory = element.GetAttribute("SupportsHistory") == "true";
            this.NumberAttribute = element.GetAttribute("NumberAttribute");
            this.NameAttribute = element.GetAttribute("NameAttribute");
            foreach (XmlElement attribute in element.SelectNodes("Attribute"))
            {
                this.attributes.Add(new ModelAttribute(attribute.GetAttribute("Name"), attribute.GetAttribute("SupportsHistory") == "true"));
            }
        }

        #endregion

        #region Public Properties

        public string Name { get; private set; }

        public string TableName { get; private set; }

        public bool IsAbstract { get; private set; }

        public bool SupportsHistory { get; private set; }

        public AttributeCollection Attributes
        {
            get { return this.attributes; }
        }

        /// <summary>
        /// The column that holds a row's number.
        /// </summary>
        public string NumberAttribute { get; private set; }

        /// <summary>
        /// The column that holds a row's name.
        /// </summary>
        public string NameAttribute { get; private set; }

        #endregion
    }

    public class ModelAttribute : IAttribute
    {
        #region Constructors and Destructors

        public ModelAttribute(string name, bool supportsHistory)
        {
            this.Name = name;
            this.SupportsHistory = supportsHistory;
        }

        #endregion

        #region Public Properties

        public string Name { get; private set; }

        public bool SupportsHistory { get; private set; }

        #endregion
    }
}
