/*
 * Describes one swap of a recruitment for another, which FactionTechTree applies across the nodes
 * and lists chosen by tech, scope and building.
 */
using System;
using UnityEngine;
using Aoiti.Parties;
using Aoiti.Traits;
using Aoiti.Industry;

namespace Aoiti.Techs
{
    [Serializable]
    public class RecruitmentReplacement
    {
        [Tooltip("Optional. If empty, the replacement is applied to every tech node.")]
        public Tech tech;

        public RecruitmentPatchScope scope;

        [Tooltip("Optional. Only used for building-dependent recruitments. If empty, every building key is checked.")]
        public BuildingType building;

        public Recruitment from;
        /// <summary>
        /// A null value removes every match instead of replacing it.
        /// </summary>
        public Recruitment to;

        public bool warnIfMissing = true;
    }
}
