namespace Aoiti.Traits
{
    [System.Serializable]
    public class TraitTransitionWithEvent : TraitTransition
    {
        [System.Serializable]
        /// <summary>
        /// NOTE: Don't forget to regenerate dictionary of event traits after editing EventType.
        /// </summary>
        public enum EventType { OnTurnEnd, OnTurnBegin, OnCycleEnd, OnConsumption, OnProduction, OnHarvest, OnAction, OnTraitChange, OnBattleDefense, OnBattleOffense, OnTaxPay, OnWagePay }
        public EventType eventType;

        public bool eventSuccess;
        public UnityEngine.Object EventAssociatedObject;
        public float EventAssociatedFloat;
        public bool disallowMultipleTransitions;
    }
}
