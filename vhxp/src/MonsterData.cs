namespace VhXp
{
    /// <summary>
    /// EXP values of one monster (EpicMMOSystem MonsterDB format)
    /// </summary>
    public class MonsterData
    {
        /// <summary>
        /// Field names match the JSON keys read by ParseMonsterObject.
        /// </summary>
        public string name = string.Empty;
        public int minExp;
        public int maxExp;
        public int level;
    }
}
