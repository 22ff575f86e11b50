/*
 * Builder that, when built, gathers the ID and value of each DEHouseKeepingBuilder child into a
 * Hashtable exposed as SubItems. Each value passes through the StringParserService when one is
 * registered. Children of other types are ignored, and the builder returns itself so its owner
 * reads the table from it.
 */
using System.Collections;
using Torretra.Core.Builders;
using Torretra.Core.Builders.Interfaces;
using Torretra.Core.Builders.Conditions;
using Torretra.Core.Services;

namespace DataExchange.Integration
{
	[BuilderName("DEHouseKeepingCondition")]
	public class DEHouseKeepingConditionBuilder : BuilderBase
	{
        #region private member variables

        // Member variables
        Hashtable _subItems;

        #endregion

        #region Public properties

        public Hashtable SubItems
        {
            get { return _subItems; }
        }
        /// <summary>
        /// The table is replaced on every call, so the results of an earlier build are dropped. An
        /// empty child list leaves it empty rather than null, and the conditions argument is not
        /// used.
        /// </summary>
        public override object BuildObject(object owner, ArrayList subItems, ConditionCollection conditions)
        {
            _subItems = new Hashtable();

            if (subItems.Count > 0)
            {
                DEHouseKeepingBuilder subItem;

                foreach (object item in subItems)
                {
                    // Check if item is a DE builder
                    subItem = item as DEHouseKeepingBuilder;
                    if (subItem != null)
                    {
                        // Each value is run through the string parser; a later duplicate of an
                        // ID replaces the earlier value.
                        if (!_subItems.ContainsKey(subItem.ID))
                        {
                            _subItems.Add(subItem.ID, ParseString(subItem.Value));
                        }
                        else
                        {
                            _subItems[subItem.ID] = ParseString(subItem.Value);
                        }
                    }
                }
            }

            return this;
        }

        /// <summary>
        /// Without a registered StringParserService the text is returned unchanged.
        /// </summary>
        private string ParseString(string text)
        {
            string value = text;
            StringParserService stringParser = ServiceManager.Services.GetService(typeof(StringParserService)) as StringParserService; 
            if (stringParser != null)
            {
                value = stringParser.Parse(value);
            }

            return value;
        }
        #endregion

        public DEHouseKeepingConditionBuilder()
        {
        }
    }
}
