using System;

namespace ExpertMath
{
    /// <summary>
    /// Коэффициенты частот дефектов подшипника, кратные оборотной частоте
    /// </summary>
    [Serializable]
    public class BearingParam
    {
        public string name;
        public double BPFO; // наружное кольцо
        public double BPFI; // внутреннее кольцо
        public double BSF; // тела качения
        public double FTF; // сепаратор
    }
}
