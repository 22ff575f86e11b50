/*
 * Runs engine tasks through the fixture with a DataSet packet whose row states carry the changes,
 * then checks what the handlers of committed data left behind. Modified, deleted and added rows
 * give the changes. The results are the fixture's history items, its ranges refresh count, and the
 * SQL scripts kept by SqlDataService. The rows given to AddTable count as the original, unchanged
 * values, as the expected old values show. Handlers may finish after Run returns, so each test
 * waits with HostFixture.WaitFor for its last expected result before it reads the rest. Every test
 * uses its own object ids, so tests that share the fixture do not see one another's results.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DataExchange.Types;
using Torretra.Core.Information;
using Torretra.Core.Logger;
using Torretra.MWS.Common.Interfaces;
using Torretra.MWS.Server.Data;
using Xunit;

namespace DataExchange.Tests
{
    /// <summary>
    /// The handlers of committed data, reached by running engine tasks with packets kept for them.
    /// </summary>
    [Collection("Host")]
    public class HandlerTests
    {
        /// <summary>
        /// Columns for AddTable as name:Type pairs. shorttext is given no type.
        /// </summary>
        private const string ItemColumns = "id:Int32,artno:Int32,shorttext,price:Decimal";

        private readonly HostFixture host;

        public HandlerTests(HostFixture host)
        {
            this.host = host;
        }

        #region Change history

        [Fact]
        public void ChangedRowsGiveHistoryItems()
        {
            DataSet packet = new DataSet();
            DataTable items = HostFixture.AddTable(packet, "plu00", ItemColumns,
                new object[] { 101, 5101, "Tea", 1.00m }, new object[] { 102, 5102, "Soap", 2.00m }, new object[] { 104, 5104, "Rice", 3.00m });
            // Gives row 101 the old price 1.00 and the new price 1.50. This is traced below as a
            // MODIFIED item on the price attribute.
            items.Rows[0]["price"] = 1.50m;
            items.Rows[1].Delete();
            // Two added rows repeat the id of the unchanged row 104. The expected result is one
            // change for that id, carrying the last row's price.
            items.Rows.Add(104, 5104, "Rice", 3.25m);
            items.Rows.Add(104, 5104, "Rice", 3.40m);
            items.Rows.Add(103, 5103, "Salt", 0.50m);

            // The task itself is expected to finish even though the handlers' results arrive
            // later.
            Assert.Equal(TaskStatus.Finished, this.host.Run(1, packet));

            // Rows are parsed in order, so once the last row's change is saved the others are done.
            Assert.True(HostFixture.WaitFor(10, () => this.ItemsFor(103, 103).Count == 1));
            List<ChildHistoryItem> saved = this.ItemsFor(101, 104);
            // Four items, one per id from 101 to 104, even though id 104 has three rows.
            Assert.Equal(4, saved.Count);
            ChildHistoryItem modified = saved.Find(item => item.ObjectID == 101);
            Assert.Equal(ChangeTypes.MODIFIED, modified.ChangeType);
            Assert.Equal("Item", modified.ClassName);
            Assert.Equal("price", modified.AttributeName);
            Assert.Equal(1.00m, modified.OldValue);
            Assert.Equal(1.50m, modified.NewValue);
            Assert.Equal(ChangeTypes.DELETED, saved.Find(item => item.ObjectID == 102).ChangeType);
            Assert.Equal(ChangeTypes.INSERTED, saved.Find(item => item.ObjectID == 103).ChangeType);

            // The three rows of id 104 are merged into one change, not inserts.
            ChildHistoryItem merged = saved.Find(item => item.ObjectID == 104);
            Assert.Equal(ChangeTypes.MODIFIED, merged.ChangeType);
            Assert.Equal(3.40m, merged.NewValue);
        }

        [Fact]
        public void OnlyChangedValuesOnTheStoreConnectionGiveHistory()
        {
            DataSet outgoing = new DataSet();
            // The same kind of price change, run through task 3, is expected to give no history
            // for id 111.
            HostFixture.AddTable(outgoing, "plu00", ItemColumns, new object[] { 111, 5111, "Oil", 4.00m }).Rows[0]["price"] = 4.50m;
            this.host.Run(3, outgoing);

            DataSet packet = new DataSet();
            DataTable items = HostFixture.AddTable(packet, "plu00", ItemColumns, new object[] { 112, 5112, "Jam  ", 1.00m },
                new object[] { 113, 5113, "Honey", DBNull.Value }, new object[] { 114, 5114, "Nuts", 2.00m }, new object[] { 115, 5115, "Figs", 5.00m });
            // The value differs only by trailing spaces. The empty result for id 112 below shows
            // this is not counted as a change.
            items.Rows[0]["shorttext"] = "Jam";
            items.Rows[1]["price"] = 1.00m;
            items.Rows[2]["price"] = DBNull.Value;
            items.Rows[3]["price"] = 5.50m;
            this.host.Run(1, packet);

            // Rows are parsed in order, so once the last row's change is saved the others are done.
            Assert.True(HostFixture.WaitFor(10, () => this.ItemsFor(115, 115).Count == 1));
            // Covers both id 111, from task 3, and id 112, whose only change was trimmed spaces.
            Assert.Empty(this.ItemsFor(111, 112));

            // A change from or to null is a change.
            Assert.Equal(DBNull.Value, Assert.Single(this.ItemsFor(113, 113)).OldValue);
            Assert.Equal(DBNull.Value, Assert.Single(this.ItemsFor(114, 114)).NewValue);
        }

        [Fact]
        public void MappedClassWinsOverTheModelClasses()
        {
            DataSet packet = new DataSet();
            // Rows of art00 give history under the mapped class name "ArticlePrice". Exactly one
            // item is expected per changed row.
            DataTable articles = HostFixture.AddTable(packet, "art00", "id:Int32,price:Decimal", new object[] { 121, 1.00m }, new object[] { 122, 2.00m });
            articles.Rows[0]["price"] = 1.10m;
            articles.Rows[1]["price"] = 2.20m;
            this.host.Run(1, packet);

            Assert.True(HostFixture.WaitFor(10, () => this.ItemsFor(122, 122).Count > 0));
            List<ChildHistoryItem> saved = this.ItemsFor(121, 122);
            Assert.Equal(2, saved.Count);
            Assert.All(saved, item => Assert.Equal("ArticlePrice", item.ClassName));
        }

        [Fact]
        public void FailureWhileParsingIsLogged()
        {
            // Two relations of stk00 to dep00 make the parent lookup throw.
            DataSet packet = new DataSet();
            // One modified row with quantity going from 1 to 2 is enough to make the parser look
            // up the parent table.
            HostFixture.AddTable(packet, "stk00", "id:Int32,quantity:Int32", new object[] { 131, 1 }).Rows[0]["quantity"] = 2;
            this.host.Run(1, packet);

            ConsoleLogger logger = (ConsoleLogger)CLoggerManager.GetLogger();
            // The logger writes only the exception message, so the message itself is expected to
            // end with the table name dep00.
            Assert.True(HostFixture.WaitFor(10, () => Array.Exists(logger.Entries, entry => entry.StartsWith("EXCEPTION [Default] ChangesParser: ") && entry.EndsWith("dep00"))));
        }

        /// <summary>
        /// Returns the saved history items whose object id lies between firstID and lastID, both
        /// included.
        /// </summary>
        private List<ChildHistoryItem> ItemsFor(int firstID, int lastID)
        {
            List<ChildHistoryItem> items = new List<ChildHistoryItem>();
            foreach (ChildHistoryItem item in this.host.History.Items)
            {
                if (item.ObjectID >= firstID && item.ObjectID <= lastID)
                {
                    items.Add(item);
                }
            }

            return items;
        }

        #endregion

        #region Ranges

        [Fact]
        public void RangesChangeRefreshesOnlyOnAHeadOfficeWithoutStoreOrRangesConfiguration()
        {
            SystemInfo info = SystemInfo.CurrentInfo;
            // The count is taken first because the shared fixture keeps it across tests. Only the
            // difference from this value is checked.
            int count = this.host.Ranges.RefreshCount;

            // With the default host state, task -15 is expected to refresh the ranges once.
            this.host.Run(-15, new DataSet());
            Assert.Equal(count + 1, this.host.Ranges.RefreshCount);

            this.host.Run(4, new DataSet());
            // SystemInfo.CurrentInfo is shared, so each change below is undone in finally even if
            // Run throws.
            info.CosInstalled = true;
            try
            {
                this.host.Run(-15, new DataSet());
            }
            finally
            {
                info.CosInstalled = false;
            }

            info.Configurations.Add("Configuration_NR");
            try
            {
                this.host.Run(-15, new DataSet());
            }
            finally
            {
                info.Configurations.Remove("Configuration_NR");
            }

            // Neither the installed store nor the added Configuration_NR configuration gives a
            // further refresh.
            Assert.Equal(count + 1, this.host.Ranges.RefreshCount);
        }

        #endregion

        #region Locked objects

        [Fact]
        public void ChangedLockFlagsGiveTaskScripts()
        {
            DataSet packet = new DataSet();
            // The dep00 rows cover every case, each traced below: a deleted row, a row without a
            // number, lock flags going 0 to 1 and 1 to 0, a change to the text only, and an added
            // row.
            DataTable departments = HostFixture.AddTable(packet, "dep00", "pgrpno:Int32,deptext,LockForLocalItem:Int32", new object[] { 210, "Old", 1 },
                new object[] { DBNull.Value, "Unknown", 0 }, new object[] { 212, "Dairy", 0 }, new object[] { 214, "Baker's", 1 }, new object[] { 216, "Fish", 0 });
            DataTable itemGroups = HostFixture.AddTable(packet, "grp00", "itemgrp:Int32,igrptext,LockForLocalItem:Int32", new object[] { 218, "Tools", 0 });
            DataTable financialGroups = HostFixture.AddTable(packet, "ekw00", "ekwgrp:Int32,ekwtext,LockForLocalItem:Int32", new object[] { 219, "Food", 1 });
            departments.Rows[0].Delete();
            // Changes the flag on the row whose pgrpno is null. This row is expected to give
            // exactly one logged failure, after which the rows after it are still handled.
            departments.Rows[1]["LockForLocalItem"] = 1;
            departments.Rows[2]["LockForLocalItem"] = 1;
            departments.Rows[3]["LockForLocalItem"] = 0;
            departments.Rows[4]["deptext"] = "Fresh fish";
            departments.Rows.Add(220, "New", 1);
            itemGroups.Rows[0]["LockForLocalItem"] = 1;
            financialGroups.Rows[0]["LockForLocalItem"] = 0;
            // Failures go to the "DELogger" logger and not to "Default". Its entries persist, so
            // the number already there is counted before the run.
            ConsoleLogger logger = (ConsoleLogger)CLoggerManager.GetLogger("DELogger");
            Predicate<string> isFailure = entry => entry.StartsWith("EXCEPTION [DELogger] LockedObjectsRemainder: ");
            int failures = Array.FindAll(logger.Entries, isFailure).Length;

            Assert.Equal(TaskStatus.Finished, this.host.Run(2, packet));

            // The tables are handled in order, so once the last script is kept the others are.
            Assert.True(HostFixture.WaitFor(10, () => FindScript("Financial group 219") != null));

            // The row without a number is logged and the next rows go on; the deleted and the
            // added rows give no task and no failure.
            Assert.Equal(failures + 1, Array.FindAll(logger.Entries, isFailure).Length);
            // The deleted row 210 and the added row 220 are expected to give no script, even
            // though their flag is 1.
            Assert.Null(FindScript("Department 210"));
            Assert.Null(FindScript("Department 220"));
            // A flag going from 0 to 1 gives a "locked. Reassign." script. It selects the
            // department by pgrpno and inserts into Tasks01.
            string locked = FindScript("Department 212 - Dairy locked. Reassign.");
            Assert.Contains("WHERE pgrpno = 212", locked);
            Assert.Contains("INSERT INTO Tasks01", locked);
            // A flag going from 1 to 0 gives an "unlocked" script that ends in "FROM Tasks;". The
            // apostrophe in "Baker's" appears doubled inside the SQL text.
            Assert.EndsWith("FROM Tasks;", FindScript("Department 214 - Baker''s unlocked").Trim());
            // Row 216 changed only its text, so no script is expected for it.
            Assert.Null(FindScript("Department 216"));
            Assert.Contains("WHERE itemgrp = 218", FindScript("Item group 218 - Tools locked."));
            Assert.EndsWith("FROM Tasks;", FindScript("Financial group 219 - Food unlocked").Trim());
        }

        private static string FindScript(string text)
        {
            // ExecutedScripts holds scripts from every test. The texts searched for contain this
            // test's ids, and the first script that matches is returned.
            foreach (string script in SqlDataService.ExecutedScripts)
            {
                if (script.Contains(text))
                {
                    return script;
                }
            }

            return null;
        }

        #endregion
    }
}
