/*
 * A builder registered as DELabeledTable that reads a connection value from the XML attribute
 * named connection and returns itself as the built object.
 */
using System.Collections;
using Torretra.Core.Builders;
using Torretra.Core.Builders.Conditions;
using Torretra.Core.Xml;
using Torretra.Helpers.Remoting;

namespace DataExchange.Sheduler.Builders
{
    [BuilderName("DELabeledTable")]
    public class DELabeledTableBuilder : BuilderBase
    {
        [XmlBuilder("connection")]
        private string connection;
        public string Connection
        {
            get { return connection; }
            set { connection = value; }
        }

        /// <summary>
        /// Throws an ApplicationException if there are any nested items; with none, it returns this
        /// builder.
        /// </summary>
        public override object BuildObject(object owner, ArrayList subItems, ConditionCollection conditions)
        {
            if (subItems.Count > 0)
                throw new System.ApplicationException("more than one level of ModelModifier don't make sense!");
            return this;
        }
    }
}
