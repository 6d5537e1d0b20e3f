/*
 * Declares text receipt printing built around a KkmPrint task passed to OpenCheck and CloseCheck.
 * Other calls print single strings, left and right pairs, three fixed columns, large text, a
 * repeated fill character or a QR code. GetDriver exposes the underlying register driver.
 */
using KKMCommon.Messages;

namespace KKMLib.Logic;

public interface ITextPrinter
{
    KKM.IKKMDriver GetDriver();
    void OpenCheck(KkmPrint task);
    void CloseCheck(KkmPrint task);
    void PrintLeftAndRigth(string left, string right, bool spades = false);
    void PrintString(string caption, KKmPrintStringAlign align = KKmPrintStringAlign.Left, bool bold = false, bool isLarge = false);
    void FillChar(char ch);
    void PrintLargeText(string text, KKmPrintStringAlign align = KKmPrintStringAlign.Left);
    void PrintLargeTextLeftAndRight(string left, string right);
    void PrintLargeTextLeftAndRightThird(string a_left, string a_center, string a_right);
    void PrintTextFixPositionFirstColumnBig(string a_left, string a_center, string a_right, bool a_bold = false);
    void PrintTextFixPosition(string a_left, string a_center, string a_right, bool a_bold = false);
    void PrintQrCode(string qr);
}
