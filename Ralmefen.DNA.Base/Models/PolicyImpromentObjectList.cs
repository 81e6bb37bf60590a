/*
 * Groups policy improvement objects under a Guid stamp; the list is null until it is assigned.
 */
using System;
using System.Collections.Generic;

namespace Ralmefen.DNA.Base.Models
{
    public class PolicyImpromentObjectList
    {
        public Guid Stamp { get; set; }

        public List<PolicyImprovementObject> ActionObjectList { get; set; }
    }
}
