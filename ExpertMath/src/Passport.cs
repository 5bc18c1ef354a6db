using System;
using System.Collections.Generic;

namespace ExpertMath
{
    /// <summary>
    /// Паспорт агрегата (passport.xml): подшипники по точкам и параметры поиска гармоник
    /// </summary>
    [Serializable]
    public class Passport
    {
        public List<Bearing> bearing = new List<Bearing>();
        public double F; // обороты, об/мин
        public double RF; // ширина поиска оборотной частоты
        public double CF; // порог в процентах от максимума спектра
        public double KF; // ширина поиска лопаточной и зубцовой частот
        public double NKF; // ширина поиска частот подшипника и электрических частот
    }

    [Serializable]
    public class Bearing
    {
        public string name; // имя точки
        public string mark = ""; // марка подшипника из библиотеки
        public Unit unit = new Unit();
    }

    [Serializable]
    public class Unit
    {
        public double shovel; // число лопаток
        public double[] reducer = new double[0]; // передаточные числа редуктора
        public double stator;
        public double rotor;
    }
}
