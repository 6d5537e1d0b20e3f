/*
 * Prepares a courier route sheet for a print template. The courier name is the only single value,
 * and each order becomes one row under "Orders", built by that order's own GetTemplateValues.
 */
using System.Collections.Generic;
using System.Linq;
using KKMCommon.Messages;
using KKMLib.Logic;
using NLog;

namespace KKMLib.Printer
{
    /// <summary>
    /// Печать курьерской ведомости
    /// </summary>
    public class PrintRouteSheet
    {
        /// <summary>
        /// Принтер
        /// </summary>
        public string PrinterName { get; set; }
        /// <summary>
        /// Курьер
        /// </summary>
        public string CourierName { get; set; }
        /// <summary>
        /// Заказ
        /// </summary>
        public RouteSheetOrder[] Orders { get; set; }

        /// <summary>
        /// Возвращает данные для шаблона
        /// </summary>
        /// <returns></returns>
        public TemplateValues GetTemplateValues()
        {
            // Orders must be set before this call: a null array throws in Select, and an empty
            // array gives an empty row list.
            return new TemplateValues
            {
                SingleValues = GetTemplateSInglevalues(),
                RowsValues = new Dictionary<string, List<Dictionary<string, string>>>
                {
                    {
                        "Orders",
                        Orders.Select(
                            x => x.GetTemplateValues()
                        ).ToList()
                    },
                },
            };
        }

        /// <summary>
        /// CourierName is stored as it is, null included.
        /// </summary>
        private Dictionary<string, string> GetTemplateSInglevalues()
        {
            var result = new Dictionary<string, string>();
            result["CourierName"] = CourierName;
            return result;
        }
    }
}
