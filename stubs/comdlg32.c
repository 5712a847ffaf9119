/* Stand-in for Windows' Comdlg32.dll on this machine: GetOpenFileName answers with the next path
   of the environment variable COMDLG32_FILES (paths separated by ':'), one per call, copied into
   the caller's file buffer; when none is left it returns false, as a cancelled dialog does. */
#include <stdlib.h>
#include <string.h>

typedef struct
{
    int structSize;
    void *dlgOwner, *instance;
    char *filter, *customFilter;
    int maxCustFilter, filterIndex;
    char *file;
    int maxFile;
    char *fileTitle;
    int maxFileTitle;
    char *initialDir, *title;
    int flags;
    short fileOffset, fileExtension;
    char *defExt;
    void *custData, *hook;
    char *templateName;
    void *reservedPtr;
    int reservedInt, flagsEx;
} OpenFileName;

static int calls;

int GetOpenFileName(OpenFileName *ofn)
{
    const char *start = getenv("COMDLG32_FILES");
    for (int i = 0; start != NULL && i < calls; i++)
    {
        start = strchr(start, ':');
        if (start != NULL) start++;
    }
    if (start == NULL || *start == '\0') return 0;
    calls++;
    size_t length = strcspn(start, ":");
    if (ofn->file == NULL || length + 1 > (size_t)ofn->maxFile) return 0;
    memcpy(ofn->file, start, length);
    ofn->file[length] = '\0';
    return 1;
}
