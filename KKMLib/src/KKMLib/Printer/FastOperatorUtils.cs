/*
 * Looks up an order in the database named by the "FO" connection string by calling one of two
 * stored procedures, and maps the first result row into an order-data object holding a barcode
 * string and flags. Each lookup opens its own connection and passes the order code plus either a
 * phone number or two "H:mm" times turned into DateTime values. A lookup returns a sentinel object
 * when no rows come back, and null when a SqlException is raised. Times are placed on the current
 * local date, and some early-morning hours are moved to the next day.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Security.Cryptography.X509Certificates;

namespace KKMLib.Printer
{
    public class FastOpertorConnection
    {
        /// <summary>
        /// Opens a new connection on every call, and the caller disposes it with using, so lookups
        /// never share a connection. If there is no "FO" entry, the indexer returns null and
        /// reading ConnectionString throws a NullReferenceException, which the callers'
        /// SqlException handler does not catch.
        /// </summary>
        private static SqlConnection GetConnection()
        {
            var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["FO"].ConnectionString);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Получает баркод из базы FastOperator.Продуктивная
        /// </summary>
        /// <param name="orderCode"></param>
        /// <param name="phone"></param>
        /// <returns></returns>
        public FOOrderData GetBarcodeByPhone(string orderCode, string phone)
        {
            try
            {
                using (var conn = GetConnection())
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        cmd.CommandText = "GetOrderInfoByPhone";
                        cmd.Parameters.AddWithValue("@Code", orderCode);
                        cmd.Parameters.AddWithValue("@PhoneNumber", phone);
                        // HasRows separates a missing order (the sentinel) from a database error
                        // (null from the catch), so callers can tell the two results apart.
                        var dr = cmd.ExecuteReader();
                        if (!dr.HasRows)
                        {
                            return FOOrderData.NoSuchFoOrder;
                        }
                        dr.Read();
                        // Only the first row is read. Barcode must come back as a bigint and
                        // IsJora as a bit, because any other column type makes the cast throw
                        // InvalidCastException, and that exception is not caught here.
                        return new FOOrderData() { Barcode = ((long)dr["Barcode"]).ToString(), IsJora = (bool)dr["IsJora"] };
                    }
                }
            }
            catch (SqlException)
            {
                return null;
            }
        }

        /// <summary>
        /// Получает баркод из базы FastOperator. Продуктивная
        /// </summary>
        /// <param name="orderCode"></param>
        /// <param name="completeTime"></param>
        /// <param name="deliveryTime"></param>
        /// <returns></returns>
        public FOKitchenOrderData GetOrderDataByTimes(string orderCode, string completeTime, string deliveryTime)
        {
            try
            {
                using (var conn = GetConnection())
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        cmd.CommandText = "GetOrderInfoByTime";
                        cmd.Parameters.AddWithValue("@Code", orderCode);
                        // The delivery time goes to @TimePlan and the completion time to
                        // @TimePrepare, which is the reverse of the method's parameter order.
                        cmd.Parameters.AddWithValue("@TimePlan", GetTimeFromString(deliveryTime));
                        cmd.Parameters.AddWithValue("@TimePrepare", GetTimeFromString(completeTime));
                        var dr = cmd.ExecuteReader();
                        if (!dr.HasRows)
                        {
                            return FOKitchenOrderData.NoSuchKitchenOrder;
                        }
                        dr.Read();
                        // OrderType 1 gives IsSelfDelivery false, and any other int, for example
                        // 2, gives true; the column must be an int for the cast to work.
                        return new FOKitchenOrderData() { Barcode = ((long)dr["Barcode"]).ToString(), IsSelfDelivery = (int)dr["OrderType"] != 1, IsJora = (bool)dr["IsJora"] };
                    }
                }
            }
            catch (SqlException)
            {
                return null;
            }
        }
        /// <summary>
        /// Splits on ':' and adds the hours and minutes to today's date, so "9:30" becomes today at
        /// 09:30. If the hour is below 10 and the current hour is above 10, the date moves to
        /// tomorrow: at 22:15, "01:20" becomes tomorrow at 01:20, while "12:00" stays today. A
        /// string with fewer than two parts, or with non-numeric parts, throws.
        /// </summary>
        private static DateTime GetTimeFromString(string sTime)
        {
            var stime = sTime.Split(':');
            var h = int.Parse(stime[0]);
            var m = int.Parse(stime[1]);
            var date = DateTime.Now.Date;
            if (h < 10)
            {
                if (DateTime.Now.Hour > 10) date = date.AddDays(1);

            }
            return date.AddHours(h).AddMinutes(m);
        }

        /// <summary>
        /// Formats a boxed DateTime as "dd.MM.yyyy HH:mm"; null, DBNull and every other type give
        /// an empty string.
        /// </summary>
        private static string FormatDatetime(object value)
        {
            return (value is DateTime d) ? d.ToString("dd.MM.yyyy HH:mm") : "";
        }
    }
}
