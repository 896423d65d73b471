/*
 * Orders grid rows by title, ignoring case by lowercasing both titles with the current culture; a
 * null title throws.
 */
using System.Collections;
using System.Collections.Generic;

namespace SELVILIN.SharePoint2010.DocumentService
{
    public class DataGridItemComparer : IComparer<DataGridItem>
    {
        public int Compare(DataGridItem d1, DataGridItem d2)
        {
            return d1.Title.ToLower().CompareTo(d2.Title.ToLower());
        }
    }
}
