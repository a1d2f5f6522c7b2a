namespace SeltaVik {
public static partial class LegacyItemFixture002 {
    /// <summary>
    /// One legacy item fixture: the owning hero, whether it is a set item, a readable label and
    /// the item's saved JSON.
    /// </summary>
    public sealed class Case {
        public string hero, label, json;
        public bool set;
    }
}
}
