/*
 * Picks the fail messages for a character and holds the settings for dialog entries.
 */
using System;
using System.Linq;

namespace CloneDash.Compatibility.MuseDash
{
    public class FailBarrageConfigData
    {
        public int index = 0;
        public string[] barrages = Array.Empty<string>();
        public bool silencer = false; // 是否静音

        /// <summary>
        /// The first list only decides the lookup key: a missing or silenced entry switches it to
        /// -1. The messages then come from the EN list by that key, else from its first entry, else
        /// an empty array; for example, roleIndex 2 with silencer true looks up index -1.
        /// </summary>
        public static string[] GetBarrages(int roleIndex)
        {
            var barrageConfig = MuseDash1Compatibility.FailBarrages.Find(barrage => barrage.index == roleIndex);
            if (barrageConfig == null || barrageConfig.silencer) roleIndex = -1;
            barrageConfig = MuseDash1Compatibility.FailBarragesEN.Find(barrage => barrage.index == roleIndex)
               ?? MuseDash1Compatibility.FailBarragesEN.FirstOrDefault();
            return barrageConfig?.barrages ?? Array.Empty<string>();
        }
    }
    public class GameDialogArgs
    {
        public int index;
        public decimal time;
        public int dialogType;
        public int dialogIndex;
        public string text = null;
        public float speed = 0f;
        public int fontSize = 0;
        public int dialogState = 0;
        public int alignment;
    }
}
