/*
 * Groups visit counts per application into hourly series. ImportDataTable walks the rows and
 * creates a VisitsHistoryItem the first time each Appname value appears, giving it a colour and an
 * Id equal to its position. It appends each row's date and visit count to that item. Once all rows
 * are read, every item fills gaps in its series with zero-visit entries. Items must be set before
 * importing, because the model never creates that list.
 */
using System;
using System.Collections.Generic;

using quaneLin.Core3.Data.DbHelpers;
using quaneLin.Core3.Data.SqlDbHelpers;
using Microsoft.CSharp;
using System.Data;
using System.Data.SQLite;
using System.Web.Configuration;
using System.Web;
using System.Web.UI;
using quanelin.Core3.Web.bralevia.CoreServices.Areas.Statistics.Controllers;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.Statistics.Models
{
    public class VisitData
    {
        public DateTime Date { get; set; }
        public int Visits { get; set; }
    }

    public class VisitsHistoryItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public List<VisitData> Data { get; set; }
        public string Colour { get; set; }

        /// <summary>
        /// Walks Data, which it expects in ascending date order. Wherever two consecutive dates are
        /// more than an hour apart, it inserts zero-visit entries one hour apart; an out-of-order
        /// pair gives a negative span and gets nothing.
        /// </summary>
        public void AddMissingData()
        {
            for (int i = 0; i < Data.Count; i++)
            {
                DateTime actual = Data[i].Date;
                DateTime next;
                if (i < 1)
                {
                    // For the first entry, the gap back toward midnight is filled as well. At
                    // 03:00 the loop inserts 02:00 and then 01:00 at the front, and each insert
                    // bumps i so it still points at the 03:00 entry.
                    TimeSpan startspan = actual.TimeOfDay;
                    if (startspan.TotalHours > 1)
                    {
                        for (int j = 1; j < startspan.TotalHours; j++)
                        {
                            i++;
                            Data.Insert(0, new VisitData() { Date = actual.Subtract(new TimeSpan(j, 0, 0)), Visits = 0 });
                        }
                    }
                }
                // The last entry is compared with the following midnight. At 22:00 the span is 2
                // hours, so 23:00 is added.
                next = i < Data.Count - 1 ? Data[i + 1].Date : actual.Subtract(actual.TimeOfDay).AddDays(1);//today

                TimeSpan span = next.Subtract(actual);
                if (span.TotalHours > 1)
                {
                    // Between 05:00 and 08:00 this inserts 06:00 and 07:00 after actual. i ends on
                    // 07:00, so the outer loop resumes at 08:00 without rescanning the inserted
                    // entries.
                    for (int j = 1; j < span.TotalHours; j++)
                    {
                        i++;
                        Data.Insert(i, new VisitData() { Date = actual.AddHours(j), Visits = 0 });
                    }
                }
            }
        }
    }

    public class VisitsHistoryModel
    {
        public string Name { get; set; }
        public List<VisitsHistoryItem> Items { get; set; }

        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public string Resolution { get; set; }

        /// <summary>
        /// Matches names by exact, case-sensitive comparison in a linear scan. GetItem returns null
        /// when no item matches.
        /// </summary>
        public bool ContainsItem(string name)
        {
            foreach (VisitsHistoryItem item in Items) if (item.Name.Equals(name)) return true;
            return false;
        }

        public VisitsHistoryItem GetItem(string name)
        {
            foreach (VisitsHistoryItem item in Items) if (item.Name.Equals(name)) return item;
            return null;
        }

        public void ImportDataTable(DataTable dt)
        {
            ColorGenerator colorGen = new ColorGenerator();

            foreach (DataRow row in dt.Rows)
            {
                // Formatting turns a DBNull cell into a string rather than null, so Name always
                // holds a string to compare.
                string appname = string.Format("{0}", row["Appname"]);
                if (!ContainsItem(appname)) Items.Add(new VisitsHistoryItem()
                {
                    Name = appname,
                    Data = new List<VisitData>(),
                    Colour = colorGen.GetNewColor(),
                    Id = Items.Count.ToString()
                });
                GetItem(appname).Data.Add(new VisitData()
                {
                    Date = DbUtility.Convert.ToDateTime(row["Date"]),
                    Visits = DbUtility.Convert.ToInt32(row["Visits"])
                });
            }

            // Gap filling runs only after every row is imported, so each series is complete before
            // gaps are measured.
            foreach (VisitsHistoryItem item in Items) item.AddMissingData();
        }
    }

    public class MapresHistoryItem : List<RequestsHistoryItem>
    {
        public string Colour { get; set; }
    }

    public class MapresHistoryModel
    {
        public string Name { get; set; }
        public Dictionary<string, MapresHistoryItem> Items { get; set; }
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public string Resolution { get; set; }
    }
}
