/*
 * Holds the arguments for an action: a list of item IDs, a target URL and a depth value.
 */
using System;
using System.Collections.Generic;

namespace SELVILIN.SharePoint2010.DocumentService
{
    public class OnActionArg
    {
        public List<Int32> IDList { get; set; }
        public string TargetUrl { get; set; }
        public Int32 Depth { get; set; }
        public OnActionArg()
        {

        }
    }
}
