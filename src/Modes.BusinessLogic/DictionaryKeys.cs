/*
 * Key structs used for dictionary lookups. Each one builds its hash from its fields joined as
 * decimal text. Equals is not overridden, so equality falls back to the default struct comparison
 * of all fields. Different keys can therefore share a hash but still compare unequal.
 */
using System;

namespace Modes.BusinessLogic
{
    public struct ParamLinkKey
    {
        public int IdObjectType { get; set; }

        public int IdParam { get; set; }

        public bool Const { get; set; }

        /// <summary>
        /// Const is turned into a trailing 0 or 1 digit. For example, type 5, param 12 and Const
        /// true give "5121". Type 51, param 2 and Const true also give "5121".
        /// </summary>
        public override int GetHashCode()
        {
            int constFlag;
            if (Const)
            {
                constFlag = 1;
            }
            else
            {
                constFlag = 0;
            }
            string key = string.Format("{0}{1}{2}", IdObjectType, IdParam, constFlag);
            return key.GetHashCode();
        }
    }

    public struct ParamKey
    {
        public int IdObject { get; set; }

        public int IdParam { get; set; }

        public override int GetHashCode()
        {
            string key = string.Format("{0}{1}", IdObject, IdParam);
            return key.GetHashCode();
        }
    }

    public struct VarValDicKey
    {
        public int IdObject { get; set; }

        public int IdParam { get; set; }

        public DateTime Dt { get; set; }

        public int IdLayer { get; set; }

        public ValueSource Source { get; set; }

        public override int GetHashCode()
        {
            // Only the hour and minute of Dt go into the hash, so the same time of day on
            // different dates hashes alike. Equality still compares the full Dt.
            string key = string.Format("{0}{1}{2}{3}{4}{5}", IdObject, IdParam, Dt.Hour, Dt.Minute, IdLayer, (int)Source);
            return key.GetHashCode();
        }
    }

    public struct EnumValKey
    {
        public int IdValueType { get; set; }

        public int Id { get; set; }

        public override int GetHashCode()
        {
            string key = string.Format("{0}{1}", IdValueType, Id);
            return key.GetHashCode();
        }
    }
}
