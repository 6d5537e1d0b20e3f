namespace KKMLib.FairMark.Helpers
{
    public class MarkingCodeFormater
    {
        /// <summary>
        /// This inserts the separator (GS, char 29 by default) at positions chosen only by the
        /// total length. A code that already contains the separator, or that has any other length,
        /// keeps its characters. Spaces are removed only at the end, so the length is measured with
        /// spaces included.
        /// </summary>
        public static string AddSpecSymbol(string code, char charSpecSymbol = (char)29)
        {
            var _code = code;
            if (_code.IndexOf(charSpecSymbol) < 0)//Если во входящей строке уже есть спец. символ, не вставляем его
            {

                /* ============================== Маркировка ТАБАК ============================

                  * Код маркировки может содержать спец. символ, который выставляется смещением
                 * после 24го символа.
                 * 
                 * Стандартный код с разделителем
                 * (01)4607088700029(21)aK67PHdk7eq15(91)iOfD
                 * 
                 * Возможный код для физиков. 30 символов, дату и cid можно опустить, сохранив символы 25 и 26 для разделения:
                 * (01)4607088700029(22)aK67PHdk7eq15
                 */

                /*
                 * Код маркировки обуви содержит произвольное кол-во символов, на который можно ориентироваться
                 * для ставнения спец. символа.
                 * 
                 * Обувь, 76 символов
                 * (01)24605583322396(21)mYb51(92)KkuK/0387055867HUuIaNyleB8n95DDE4vBDnY7rBlIZxk=(91)tdQP
                 */

                /* ============================== Маркировка Молоко,Фото ============================

                 * MKs-IMj;¶481372353933Z2WHGHAP8Cfd¶³S469(>D;§H*>J\gB7O²HM√@;x/?gw<÷×\КX]]VО<]J[?P<V#ht9<m<I}k§u98((£<у-fщ³÷wm
                 * 010466017201179221pG9j5LQ1004600166017220485858201007607919240
                 * список:
                 * 0146049533909959215j:iTP0001
                 * 0146047000400027215x1R*T0r15212400920086002211007060999015473707
                 * 0146049533865559215HD3Zg0001
                */

                /* ============================== Маркировка ШУБЫ, ПЕЛЬТЬ ============================

                 * (01)04606819353405(21)В§CEjA∅hcH0dAY∅àZ2WHGHAP8Cfd(93)gqYC(8012)2159375372(251)V(3102)000091932111
                 * (01)04606819353337(21)∅л^,8;L=0э↨+С∅_i<∅│Х%=∅'№5Z2WHGHAP8Cfd(93)gqYC(8012)2159374778(251)К(3102)000025269210
                 */

                if (_code.Length == 30)//молоко без GTIN
                {
                    // For example, a 30-character code becomes 24 characters, then the separator,
                    // then the last 6, giving 31 characters.
                    _code = _code.Substring(0, 24) + charSpecSymbol + _code.Substring(24);
                }
                else if (_code.Length == 31)//молоко с GTIN
                {
                    _code = _code.Substring(0, 25) + charSpecSymbol + _code.Substring(25);
                }
                else if (_code.Length == 32)//32 символа
                {
                    _code = _code.Substring(0, 26) + charSpecSymbol + _code.Substring(26);
                }
                else if (_code.Length == 37)//37 символов
                {
                    _code = _code.Substring(0, 31) + charSpecSymbol + _code.Substring(31);
                }
                else if (_code.Length == 40)//молоко без GTIN если есть который 8 листок (91/240)
                {
                    // For example, a 40-character code gets separators after characters 24 and 30:
                    // 24 + 1 + 6 + 1 + 10 = 42.
                    _code = _code.Substring(0, 24) + charSpecSymbol + _code.Substring(24, 6) + charSpecSymbol + _code.Substring(30);
                }
                else if (_code.Length == 41)//молоко с GTIN если есть который 8 листок (91/240)
                {
                    _code = _code.Substring(0, 25) + charSpecSymbol + _code.Substring(25, 6) + charSpecSymbol + _code.Substring(31);
                }
                else if (_code.Length == 76)//Обувь
                {
                    _code = _code.Substring(0, 24) + charSpecSymbol + _code.Substring(24, 6) + charSpecSymbol + _code.Substring(30);
                }
                else if (_code.Length == 83)//ТАБАК, Шубы
                {
                    // For example, an 83-character code gets separators after characters 31 and
                    // 37: 31 + 1 + 6 + 1 + 46 = 85.
                    _code = _code.Substring(0, 31) + charSpecSymbol + _code.Substring(31, 6) + charSpecSymbol + _code.Substring(37);
                }

                code = _code;
            }

            code = code.Replace(" ", "");//удаляем лишние пробелы

            return code;
        }
    }
}
