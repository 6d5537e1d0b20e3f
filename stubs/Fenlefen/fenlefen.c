/* Stand-in for the Fenlefen label printer library (FenlefenWin32Lib.dll, native): no label printer
 * is attached here. fenlefen_PrintFromXML appends the label XML it gets, as "[FENLEFEN] <xml>", to
 * the file named by KKM_STUB_OUTPUT (default kkm-device.txt), like the other device stand-ins.
 * Built by KKMLib.csproj with gcc as libFenlefenWin32Lib.so; KKMLib.dll.config maps the DLL name. */
#include <stdio.h>
#include <stdlib.h>

int fenlefen_PrintFromXML(const char *xml_text)
{
    const char *path = getenv("KKM_STUB_OUTPUT");
    FILE *file = fopen(path && *path ? path : "kkm-device.txt", "a");
    if (file == NULL)
        return -1;
    fprintf(file, "[FENLEFEN] %s\n", xml_text);
    fclose(file);
    return 0;
}
