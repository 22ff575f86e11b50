/*
 * Configuration builder registered under the name DEHouseKeeping that holds one string setting,
 * Value, and hands itself back as the built object.
 */
using System;
using System.Collections;

using Torretra.Core.Builders;
using Torretra.Core.Builders.Conditions;
using Torretra.Core.Configuration;
using Torretra.Core.Logger;
using Torretra.Core.Services;
using Torretra.Core.Xml;

using Torretra.MWS.Common.Interfaces;
using Torretra.MWS.Common.Services.Interfaces;
using Torretra.MWS.Server.Core;

namespace DataExchange.Integration
{
    [BuilderName("DEHouseKeeping")]
    public class DEHouseKeepingBuilder : BuilderBase
    {
        #region Constructors and Destructors

        public DEHouseKeepingBuilder()
        {
        }
        #endregion

        #region Fields

        /// <summary>
        /// Marked for the builder framework under the name Value; stays an empty string when
        /// nothing is supplied.
        /// </summary>
        [XmlBuilder("Value")]
        private string _value = string.Empty;

        #endregion

        public string Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
            }
        }

        #region IBuilder Members

        /// <summary>
        /// Returns this instance, so callers read Value from the result; a non-empty subItems list
        /// throws, so the node must have no children.
        /// </summary>
        public override object BuildObject(object owner, ArrayList subItems, ConditionCollection conditions)
        {
            if (subItems.Count > 0)
            {
                throw new ApplicationException("more than one level of ModelModifier don't make sense!");
            }

            return this;
        }
        #endregion
    }
}
