/*
 * Evaluates diagnostic rules. loadRules must run first to read the rules text into a static field.
 * doRules replaces each $...$ token with a number computed by MathLib.calcValue through parseFunc,
 * then runs the resulting text as JScript and returns its result. Errors in either stage come back
 * as a false return with the message and stack trace in the out parameter.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

using System.Xml.Serialization;
using System.IO;

using System.Runtime.Serialization.Formatters.Binary;
using Microsoft.JScript;
using Microsoft.JScript.Vsa;


namespace ExpertMath
{
    public class Diagnose
    {

        /// <summary>
        /// Rules text shared by all calls; empty until loadRules runs.
        /// </summary>
        static string program = "";
        public static void loadRules(string path)
        {
            // path is joined directly to "rules.txt" and read as windows-1251.
            using (StreamReader reader = new StreamReader(path + "rules.txt", Encoding.GetEncoding("windows-1251")))
                program = reader.ReadToEnd();
        }

        static string parseFunc(MathLib.CalculatedSampleData sampleData, List<BearingParam> bearingLib, Passport passport, string func)
        {
            double x1 = 0.0;
            string accel = null;

            string param;
            double x;
            string point;
            int f_start;
            string start;
            int f_finish;
            string finish;

            try
            {
                // Token parts are split on '_'. Traced: A_1,5_P1_10_s_200_f gives param A, x 1.5,
                // point P1, f_start 10, start s, f_finish 200, finish f. Fewer than seven parts
                // throws.
                string[] temp = Regex.Split(func, "_");

                param = temp[0];
                x = System.Convert.ToDouble(temp[1].Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
                point = temp[2];
                f_start = System.Convert.ToInt16(temp[3]);
                start = temp[4];
                f_finish = System.Convert.ToInt16(temp[5]);
                finish = temp[6];

                // Eight parts makes temp[8] throw, so the optional pair must come together.
                if (temp.Length > 7)
                {
                    x1 = System.Convert.ToDouble(temp[7].Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
                    accel = temp[8];
                }
            }
            catch (Exception ex)
            {
                throw new Exception(Properties.Resources.ОшибкаПарсингаЗначения + func + "\n" + ex.Message);
            }

            try
            {
                double res = MathLib.calcValue(sampleData, bearingLib, passport, param, x, point, f_start, start, f_finish, finish, x1, accel);

                // Keeps up to three decimals, and swaps a culture comma for a dot so the script
                // sees a numeric literal: 2.34567 becomes 2.346.
                string resStr = String.Format("{0:0.###}", res);
                return resStr.Replace(',', '.');
            }
            catch (Exception ex)
            {
                throw new Exception(Properties.Resources.ОшибкаВычисленияЗначения + func + "\n" + ex.Message);
            }
            
        }

        public static bool doRules(MathLib.CalculatedSampleData sampleData, List<BearingParam> bearingLib, Passport passport, out string doRulesResult)
        {
            string str = "";
            string parsefunc = "";
            int state = 0;

            try
            {
                // State 0 copies text; state 1 collects a token. A final unmatched '$' leaves its
                // token and the following text out of the script.
                for (int i = 0; i < program.Length; i++)
                {
                    switch (state)
                    {
                        case 0://0. Переходим только при обнаружении функции
                            if (program[i] == '$')
                                state++;
                            else
                                str += program[i].ToString();
                            break;

                        case 1://1. Если идет разбор функции
                            if (program[i] == '$')//Функция parseFunc
                            {
                                // Traced: if ($A_1,5_P1_10_s_200_f$ > 2) becomes if (2.346 > 2),
                                // given that computed value.
                                str += parseFunc(sampleData, bearingLib, passport, parsefunc);
                                parsefunc = "";
                                state = 0;
                            }
                            else//Формирование строки параметров функции
                                parsefunc += program[i].ToString();
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                doRulesResult = ex.Message + "\n" + ex.StackTrace;
                return false;
            }

            // Выполняем скрипт и записываем результат
            try
            {
                // A new engine per call, closed in finally even when evaluation throws.
                VsaEngine ve = VsaEngine.CreateEngine();
                try
                {
                    doRulesResult = Eval.JScriptEvaluate(str, ve).ToString();
                }
                finally
                {
                    ve.Close();
                }
                // Commas in the result become line breaks, so a,b comes back as two lines.
                doRulesResult = doRulesResult.Replace(',', '\n') ;
                return true;
            }
            catch (Exception ex)
            {
                doRulesResult = ex.Message + "\n" + ex.StackTrace;
                return false;
            }               
        }

    }
}
