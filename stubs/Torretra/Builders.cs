// Stand-in for the host server (not available here): the base of the builders that it creates from
// the nodes of its configuration, and the attributes that name them and their fields.
using System;
using System.Collections;
using Torretra.Core.Builders.Conditions;
using Torretra.Core.Builders.Interfaces;
using Torretra.Core.Xml;

namespace Torretra.Core.Builders.Interfaces
{
    public interface IBuilder
    {
        object BuildObject(object owner, ArrayList subItems, ConditionCollection conditions);
    }
}

namespace Torretra.Core.Builders.Conditions
{
    /// <summary>
    /// The conditions of a configuration node; the stand-in's nodes carry none.
    /// </summary>
    public class ConditionCollection : ArrayList
    {
    }
}

namespace Torretra.Core.Builders
{
    /// <summary>
    /// A builder of a configuration node; its ID comes from the node's ID attribute.
    /// </summary>
    public abstract class BuilderBase : IBuilder
    {
        #region Fields

        [XmlBuilder("ID")]
        private string id = null;

        #endregion

        #region Public Properties

        public string ID
        {
            get { return this.id; }
        }

        #endregion

        #region IBuilder Members

        public abstract object BuildObject(object owner, ArrayList subItems, ConditionCollection conditions);

        #endregion
    }

    /// <summary>
    /// Names the configuration element that a builder class builds.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BuilderNameAttribute : Attribute
    {
        #region Fields

        private readonly string name;

        #endregion

        #region Constructors and Destructors

        public BuilderNameAttribute(string name)
        {
            this.name = name;
        }

        #endregion

        #region Public Properties

        public string Name
        {
            get { return this.name; }
        }

        #endregion
    }
}

namespace Torretra.Core.Xml
{
    /// <summary>
    /// Names the configuration attribute that sets a builder's field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class XmlBuilderAttribute : Attribute
    {
        #region Fields

        private readonly string name;

        #endregion

        #region Constructors and Destructors

        public XmlBuilderAttribute(string name)
        {
            this.name = name;
        }

        #endregion

        #region Public Properties

        public string Name
        {
            get { return this.name; }
        }

        #endregion
    }
}
