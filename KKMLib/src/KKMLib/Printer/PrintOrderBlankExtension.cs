/*
 * Turns an order blank into the key/value sets a print template reads: single values, plus row
 * lists for the products and for the boxes, split by kitchen code "1" or "2". GetTemplateValues is
 * the entry point. It first copies the blank's currency into the shared static Currency that
 * ToMoneyString reads, then builds the rows and the single values. The single values cover dates,
 * contacts, money amounts, item counters, optional header and footer blocks, downloaded custom
 * images, a brand logo cached on local disk and, when present, fiscal receipt details. Many keys
 * are added only when their condition holds, and several flag keys are stored with a null value
 * instead of being left out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KKMCommon.Messages;
using KKMCommon.Models;
using KKMLib.Logic;
using NLog;

namespace KKMLib.Printer
{
    public static class PrintOrderBlankExtension
    {
        private static readonly Logger _Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared by all callers and overwritten from each blank in GetTemplateValues. A direct
        /// call to ToMoneyString therefore uses whichever currency was set most recently.
        /// </summary>
        public static string Currency = "₽";

        /// <summary>
        /// Path of the last logo file resolved, kept across calls. The logo is downloaded again
        /// only when this is empty, when the URL's file name changes, or when the local file is
        /// gone. It is reset to empty for a blank without a logo URL.
        /// </summary>
        public static string m_fileNameLogo = "";

        /// <summary>
        /// DEVICES_JAPAN and DEVICES_PIZZA are added only when their flag is true, so turning a
        /// flag off removes the key instead of adding an empty list. The barcode goes into
        /// TemplateValues.Barcode and also, when non-empty, into the QR_FOOTER single value.
        /// </summary>
        public static TemplateValues GetTemplateValues(
            this PrintOrderBlank blank,
            bool a_isFiscalPrinter = false,
            bool a_devicesJapan = true,
            bool a_devicesPizza = true,
            bool isLeftCurrency = false)
        {
            // Must run before GetTemplateSingleValues, because every money string built there
            // reads the static Currency.
            Currency = blank.Currency;
            var rowsValues = new Dictionary<string, List<Dictionary<string, string>>>();
            rowsValues.Add("PRODUCT", blank.Products.Select(ProductTemplateValues).ToList());
            if (a_devicesJapan)
                rowsValues.Add("DEVICES_JAPAN", blank.Boxes.Where(x => x.Kitchen == "1").Select(ProductTemplateValues).ToList());
            if (a_devicesPizza)
                rowsValues.Add("DEVICES_PIZZA", blank.Boxes.Where(x => x.Kitchen == "2").Select(ProductTemplateValues).ToList());
            return new TemplateValues
            {
                SingleValues = GetTemplateSingleValues(blank, isLeftCurrency, a_isFiscalPrinter: a_isFiscalPrinter),
                RowsValues = rowsValues,
                Barcode = blank.Barcode,
            };
        }

        /// <summary>
        /// Called through Select's indexed overload, so n is zero-based and the first product gets
        /// N = "1". A Count above zero fills COUNT, PRICE and COST; a zero or negative count sets
        /// NO_COUNT and leaves those three keys out. A set gets IS_SET, and NAME gets a colon
        /// appended ("Combo" becomes "Combo:"), while FULL_NAME, built earlier, keeps the name
        /// without the colon.
        /// </summary>
        private static Dictionary<string, string> ProductTemplateValues(ProductInfo productInfo, int n)
        {
            var result = new Dictionary<string, string>
            {
                { "N", (n + 1).ToString() },
                { "NAME", productInfo.Name },
                { "NAME_SECONDARY_LANG", productInfo.NameSecondaryLang },
                { "FULL_NAME", productInfo.Name + "\n" + productInfo.NameSecondaryLang },
                { "WEIGHT_DESCR", productInfo.WeightDescription },
            };
            if (productInfo.Count > 0)
            {
                result["COUNT"] = productInfo.Count.ToString();
                result["PRICE"] = productInfo.Price.ToString();
                result["COST"] = productInfo.Cost.ToString();
            }
            else
            {
                result["NO_COUNT"] = "1";
            }
            if (productInfo.IsSet)
            {
                result["IS_SET"] = "1";
                result["NAME"] += ":";
            }
            return result;
        }


        /// <summary>
        /// The base keys are added with Add, so each key appears once. The conditional blocks that
        /// follow use the indexer, which adds a key or overwrites it.
        /// </summary>
        private static Dictionary<string, string> GetTemplateSingleValues(PrintOrderBlank blank, bool isLeftCurrency = false, bool a_isFiscalPrinter = false)
        {
            Dictionary<string, string> result;

            var dicSV =  new Dictionary<string, string>();
            dicSV.Add("DATETIME", DateTime.Now.ToString("d.MM.yyyy H:mm"));
            // Joins the payment label and the notice with one space; if the label is empty and a
            // notice exists, the result starts with a space.
            dicSV.Add("CASHLESS", GetCashlessString(blank) + (string.IsNullOrEmpty(blank.Notice) ? "" : " " + blank.Notice));
            dicSV.Add("SELF_DELIVERY", blank.IsSelfDelivery ? "С СОБОЙ" : "");
            dicSV.Add("COMPLETE_SHORT_TIME", blank.ComleteTime.ToString("H:mm"));
            dicSV.Add("COMPLETE_DATE", blank.ComleteTime.ToString("dd.MM.yyyy"));
            dicSV.Add("DELIVERY_SHORT_TIME", blank.DeliveryTime.ToString("H:mm"));
            dicSV.Add("DELIVERY_DATE", blank.DeliveryTime.ToString("dd.MM.yyyy"));
            dicSV.Add("DELIVERY_DATE_TIME", blank.DeliveryTime.ToString("dd.MM.yyyy H:mm"));
            dicSV.Add("PREPARE_DATE_TIME", blank.PrepareTime.ToString("dd.MM.yyyy H:mm"));
            dicSV.Add("ORDER_ID", blank.OrderNo);
            dicSV.Add("KITCHEN", blank.Kitchen);
            dicSV.Add("NAME", blank.ClientName);
            dicSV.Add("PHONE", FormatPhone(blank.Phone));
            dicSV.Add("ADV_PHONES", FormatPhone(blank.AdvPhones));
            // PHONES joins only the non-empty numbers with a space and does not pass them through
            // FormatPhone, unlike PHONE and ADV_PHONES.
            dicSV.Add("PHONES", string.Join(" ", new[] { blank.Phone, blank.AdvPhones }.Where(x => !string.IsNullOrEmpty(x))));
            dicSV.Add("ADDRESS", blank.Address);
            dicSV.Add("ADDRESS_NOTE", blank.AddressNote);
            dicSV.Add("PERSONS", blank.Persons.ToString());
            // The compensation text is appended only when the amount is positive, and its date
            // uses dd.MM.yyyy.
            dicSV.Add("NOTE", blank.Note + (blank.CompensationAmount > 0 ? $" Компенсация {blank.CompensationAmount} руб. за {blank.CompensationForDate:dd.MM.yyyy}" : ""));
            dicSV.Add("TOTAL_COST", ToMoneyString(blank.Cost, leftCurrency: isLeftCurrency));
            // FOR_PAY always puts the currency on the left with a space and does not use
            // ToMoneyString, so a zero amount still shows the currency sign.
            dicSV.Add("FOR_PAY", (Currency + " " + blank.ClearCost));
            dicSV.Add("CHANGED_RETURN", ToMoneyString(blank.ChangedReturn, leftCurrency: isLeftCurrency));
            dicSV.Add("OPERATOR", blank.OperatorName);
            dicSV.Add("OPERATOR_ID", blank.OperatorID);
            dicSV.Add("PaymentType", blank.PaymentType + "/");
            dicSV.Add("PAYMENT_TYPE", blank.PaymentType);
            dicSV.Add("PAYMENT_TYPE_ADVANCED_LANG", blank.PaymentTypeAdvancedLang);
            dicSV.Add("Change", blank.Change);
            dicSV.Add("PacketsCount", blank.PacketsCount.ToString());
            dicSV.Add("PizzaCount", blank.PizzaCount.ToString());
            dicSV.Add("DrinksCount", blank.DrinksCount.ToString());
            dicSV.Add("HotSnackCount", blank.HotSnackCount.ToString());
            dicSV.Add("DessertsCount", blank.DessertsCount.ToString());
            // Flag keys hold "1" or null. A snack, dessert or drink count above zero turns
            // ShowSnackOrDessert on.
            dicSV.Add("ShowSnackOrDessert", blank.HotSnackCount > 0 || blank.DessertsCount>0 || blank.DrinksCount>0 ? "1" : null);
            dicSV.Add("CoffeeCount", blank.CoffeeCount.ToString());
            dicSV.Add("TeaCount", blank.TeaCount.ToString());
            dicSV.Add("ShowCoffee", blank.CoffeeCount > 0 || blank.TeaCount > 0 ? "1" : null);
            // These two lines get a prefix only when the source has visible text; otherwise the
            // value is null.
            dicSV.Add("LEGAL_PERSON", (string.IsNullOrWhiteSpace(blank.LegalPerson) ? null : "Изготовитель: " + blank.LegalPerson));
            dicSV.Add("DEPARTMENT_ADDRESS", (string.IsNullOrWhiteSpace(blank.DepartmentAddress) ? null : "Адрес производства: " + blank.DepartmentAddress));
            // Null or whitespace-only footer text becomes an empty string, not null.
            dicSV.Add("FOOTER_WARNING_INGREDIENTS_1", (string.IsNullOrWhiteSpace(blank.FooterWarningIngredients) ? "" : (blank.FooterWarningIngredients ?? "")));
            dicSV.Add("FOOTER_OFFICIAL_SITE", (string.IsNullOrWhiteSpace(blank.FooterOfficialSite) ? "" : (blank.FooterOfficialSite ?? "")));

            result = dicSV;

            // QR_FOOTER and MULTITEXT_FOOTER are set only for non-empty strings.
            if (blank.Barcode != null && blank.Barcode != "")
            {
                result["QR_FOOTER"] = blank.Barcode;
            }
            if (blank.FooterMultiLineText != null && blank.FooterMultiLineText != "")
            {
                result["MULTITEXT_FOOTER"] = blank.FooterMultiLineText;
            }
            // Any AdditionalPrint object, even one without custom fields, sets ADD_PRINT_BLOKS.
            if (blank.AdditionalPrint != null)
            {
                result["ADD_PRINT_BLOKS"] = "1";
                if (blank.AdditionalPrint.CustomFields != null)
                {
                    foreach (var field in blank.AdditionalPrint.CustomFields)
                    {
                        // Custom fields are copied by prefix: CTEXT_ keys keep their text, CPRINT_
                        // keys hold the local path returned for the downloaded value, and keys
                        // with any other prefix are dropped.
                        if (field.Key.StartsWith("CTEXT_"))
                        {
                            result[field.Key] = field.Value;
                        }
                        else if (field.Key.StartsWith("CPRINT_"))
                        {

                            var fileName = Helper.DownloadFile.DownloadAndGetFullPath(field.Value);
                            result[field.Key] = fileName;
                        }
                    }
                }
            }
            // For a null hotline phone, the fixed default number and its caption are used only
            // when BrandLogoUrl is null; an empty logo URL counts as present here. An empty-string
            // phone sets nothing, and any other phone is formatted and captioned.
            if (blank.HotlinePhone == null)
            {
                if (blank.BrandLogoUrl == null)
                {
                    result["HOTLINE_PHONE"] = FormatPhone("88000000000");
                    result["HOTLINE_PHONE_TEXT_1"] = "Единый бесплатный номер горячей";
                    result["HOTLINE_PHONE_TEXT_2"] = "линии:";
                }
            }
            else
            {
                if (blank.HotlinePhone != "")
                {
                    result["HOTLINE_PHONE"] = FormatPhone(blank.HotlinePhone);
                    result["HOTLINE_PHONE_TEXT_1"] = "Единый бесплатный номер горячей";
                    result["HOTLINE_PHONE_TEXT_2"] = "линии:";
                }
            }

            // With no logo URL, the cached path is cleared so the next blank that has a logo
            // triggers a download, and BRAND_LOGO_URL is set to an empty string.
            if (blank.BrandLogoUrl == null || blank.BrandLogoUrl == "")
            {
                m_fileNameLogo = "";
                result["BRAND_LOGO_URL"] = m_fileNameLogo;
            }
            else
            {
                //Логотип скачивается, если он ещё не скачивался, сменился URL или локального файла нет; при ошибке скачивания используется путь к локальному файлу.
                var arrPath = @"C:\resources";
                // Creates the parent folder, then the kkm subfolder; each is created only if it is
                // missing, and each creation is logged at Debug level.
                if (!Directory.Exists(arrPath))
                {
                    Directory.CreateDirectory(arrPath);
                    LoggerModel.Create(LogLevel.Debug, $"Печать бланка - папка для хранения ресурсов успешно создана: {arrPath}");
                }
                arrPath = @"C:\resources\kkm";
                if (!Directory.Exists(arrPath))
                {
                    Directory.CreateDirectory(arrPath);
                    LoggerModel.Create(LogLevel.Debug, $"Печать бланка - папка для хранения ресурсов успешно создана: {arrPath}");
                }
                
                var address = blank.BrandLogoUrl;
                // new Uri throws on a relative or malformed URL. Only the last path segment names
                // the local file, so ".../a/logo.png" and ".../b/logo.png" both map to logo.png
                // and share one cached file.
                var uri = new Uri(address);
                var imageName = Path.GetFileName(uri.LocalPath);
                var locFile = @"C:\resources\kkm\" + imageName;

                if (m_fileNameLogo == "" // не скачан ценр из соседнего условия еще ни разу
                    || m_fileNameLogo != (@"C:\resources\kkm\" + imageName) // сменился урл катринки
                    || !File.Exists(locFile) // уже не в первый раз нет локально файла
                    )
                {
                    bool bGood = false;
                    // Makes up to 10 attempts, catching and logging every exception. A success
                    // breaks out before the one-second sleep, so a failure on every attempt blocks
                    // for about 10 seconds.
                    for (var iTry = 0; iTry < 10; iTry++)
                    {
                        using (var client = new System.Net.WebClient())
                        {
                            try
                            {
                                client.DownloadFile(address, @"C:\resources\kkm\" + imageName);
                                bGood = true;
                                break;
                            }
                            catch (System.Net.WebException var_ex)
                            {
                                LoggerModel.Create(LogLevel.Error, $"Печать бланка - ошибка WebClient запроса: {var_ex.Message}, статус: {var_ex.Status}");
                            }
                            catch (System.Exception var_ex)
                            {
                                LoggerModel.Create(LogLevel.Error, "Печать бланка - ошибка при скачивании файла логотипа: " + var_ex.Message);
                            }
                        }
                        System.Threading.Thread.Sleep(1000);
                    }
                    var fileValue = @"C:\resources\kkm\" + imageName;
                    // Even when every attempt fails, the path is cached and used. A file from an
                    // earlier download still prints; if there is none, the missing file is only
                    // logged, and the next call tries again because the File.Exists check fails.
                    if (!bGood)
                    {
                        if (!File.Exists(fileValue))
                        {
                            LoggerModel.Create(LogLevel.Error, "Печать бланка - файла не существует локально: " + fileValue);
                        }
                    }
                    else
                    {
                        LoggerModel.Create(LogLevel.Debug, "Печать бланка - успешное скачивание ресурса с URL: " + address);
                    }
                    m_fileNameLogo = fileValue;
                }
                result["BRAND_LOGO_URL"] = m_fileNameLogo;
            }
            // Any ClientName other than the exact empty string, null included, sets this flag.
            if(blank.ClientName!="")
                result["CLIENT_NAME_ORDER_FOR_TEXT"]="1";

            if (blank.header != null)
            {
                result["HEADER"] = blank.header;
            }
            if (blank.footer != null)
            {
                result["FOOTER"] = blank.footer;
            }
            if (blank.IsFenlefen)
            {
                result["FENLEFEN"] = "1";
            }
            // APPLY_TIME is always set; the money extras below are added only for positive
            // amounts.
            result["APPLY_TIME"] = blank.ApplyTime.ToString("dd.MM.yyyy H:mm");
            if (blank.TenderedAmount > 0)
            {
                result["TENDERED_AMOUNT"] = ToMoneyString(blank.TenderedAmount, leftCurrency: isLeftCurrency);
            }
            if (blank.DiscountAmount > 0)
            {
                result["DISCOUNT"] = ToMoneyString(blank.DiscountAmount, leftCurrency: isLeftCurrency);
            }
            if (blank.CertificateNominal > 0)
            {
                result["CERTIFICATE"] = ToMoneyString(blank.CertificateNominal, leftCurrency: isLeftCurrency);
            }
            if (blank.PayedPerBonus > 0)
            {
                result["BONUS"] = ToMoneyString(blank.PayedPerBonus, leftCurrency: isLeftCurrency);
            }
            if (blank.IsOnline)
            {
                // ONLINE_SUM is shown for every online order, and a missing sum prints as "0".
                result["ONLINE_SUM"] = ToMoneyString(blank.OnlineSum ?? 0, leftCurrency: isLeftCurrency);
            }
            if (blank.OrderBonusAmount > 0)
            {
                result["BALLS_FROM_ORDER"] = $"С этого заказа вам начислено баллов: {blank.OrderBonusAmount}";
            }
            if (blank.TotalBonusAmount > 0)
            {
                result["TOTAL_BALLS"] = $"Итого у вас накоплено баллов: {blank.TotalBonusAmount}";
            }
            // Skipped for fiscal printers. The range is the weight plus or minus
            // WeightChangePercent, rounded to whole numbers by "0."; for example, 500 with 10
            // percent gives "500", "450" and "550".
            if (blank.WeighJapan > 0 && !a_isFiscalPrinter)
            {
                result["WeightJapan"] = blank.WeighJapan.ToString("0.");
                result["WeightJapanMin"] = (blank.WeighJapan * (100 - blank.WeightChangePercent) / 100).ToString("0.");
                result["WeightJapanMax"] = (blank.WeighJapan * (100 + blank.WeightChangePercent) / 100).ToString("0.");
            }
            if (blank.WeighPizza > 0 && !a_isFiscalPrinter)
            {
                result["WeightPizza"] = blank.WeighPizza.ToString("0.");
                result["WeightPizzaMin"] = (blank.WeighPizza * (100 - blank.WeightChangePercent) / 100).ToString("0.");
                result["WeightPizzaMax"] = (blank.WeighPizza * (100 + blank.WeightChangePercent) / 100).ToString("0.");
            }
            if (blank.WebkassaData != null)
                AddWebkassaData(result, blank.WebkassaData);
            return result;
        }

        /// <summary>
        /// Checks in priority order: online check first, then paid online, then cashless. A blank
        /// that matches none of these gets an empty string.
        /// </summary>
        private static string GetCashlessString(PrintOrderBlank blank)
        {
            if (blank.IsOnlineCheck)
            {
                return "ОНЛАЙН, ЭЛЕКТРОННЫЙ ЧЕК";
            }

            if (blank.IsOnline)
            {
                return "ОПЛАЧЕНО";
            }

            if (!blank.IsCashless)
            {
                return "";
            }

            return "БЕЗНАЛ";
        }

        /// <summary>
        /// Only 11-character strings are regrouped as 1-3-3-2-2, so "12345678901" becomes
        /// "1-234-567-89-01". Null, empty strings and other lengths are returned unchanged, and the
        /// characters are not checked to be digits.
        /// </summary>
        private static string FormatPhone(string p)
        {
            if (string.IsNullOrEmpty(p) || p.Length != 11)
                return p;
            return $"{p.Substring(0, 1)}-{p.Substring(1, 3)}-{p.Substring(4, 3)}-{p.Substring(7, 2)}-{p.Substring(9, 2)}";
        }

        /// <summary>
        /// Zero gives "0", or null when emptyIfZero is set. Otherwise the currency follows the
        /// number with no space, or comes first with a space when leftCurrency is set: 150 gives
        /// "150₽" or "₽ 150", with the number in current-culture format.
        /// </summary>
        public static string ToMoneyString(this decimal d, bool emptyIfZero = false, bool leftCurrency = false)
        {
            if (d == 0)
                return emptyIfZero ? null : "0";

            return leftCurrency ? Currency + " " + d : d + Currency;
        }

        /// <summary>
        /// Sets the flag, two CRLF-separated text blocks placed around the QR code, and the QR
        /// value, which is the ticket URL. Cashbox and its Ofd must not be null, or building the
        /// strings throws.
        /// </summary>
        private static void AddWebkassaData(Dictionary<string, string> result, BlankWebkassaData webkassaData)
        {
            result["Webkassa"] = "1";
            result["WebkassaPreQr"] =
                $"Фискальный признак: {webkassaData.CheckNumber}\r\nВремя: {webkassaData.DateTime}\r\nОператор фискальных данных: {webkassaData.Cashbox.Ofd.Name}\r\nДля проверки чека зайдите на сайт: {webkassaData.Cashbox.Ofd.Host}";
            result["WebkassaPostQr"] =
                $"ИНК ОФД: {webkassaData.Cashbox.IdentityNumber}\r\nКод ККМ КГД (РНМ): {webkassaData.Cashbox.RegistrationNumber}\r\nЗНМ: {webkassaData.Cashbox.UniqueNumber}";
            result["WebkassaQr"] = webkassaData.TicketUrl;
        }
    }
}
