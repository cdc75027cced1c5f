/* Stand-in for the Windows DLLs the program calls (kernel32, user32, advapi32, crypt32), for Mono
 * on Linux: this host has no console window, and one smart card, present when CNS_PIN is set and
 * holding that PIN. Built into libwin32.so by src/FSELink2.csproj; stubs/FSELink2.exe.config maps
 * the DLL names to it. */
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
#define PP_KEYEXCHANGE_PIN 0x20
#define PP_SIGNATURE_PIN 0x21

static int card_context;

void *GetConsoleWindow(void) { return NULL; }

BOOL ShowWindow(void *hWnd, int nCmdShow) { return 0; }

BOOL CryptAcquireContext(void **phProv, const char *pszContainer, const char *pszProvider,
                         unsigned dwProvType, unsigned dwFlags)
{
    if (getenv("CNS_PIN") == NULL) return 0;
    *phProv = &card_context;
    return 1;
}

/* pbData is the PIN as a NUL-terminated ASCII string. */
BOOL CryptSetProvParam(void *hProv, unsigned dwParam, const unsigned char *pbData, unsigned dwFlags)
{
    const char *pin = getenv("CNS_PIN");
    if (hProv != &card_context || pin == NULL || pbData == NULL) return 0;
    if (dwParam != PP_KEYEXCHANGE_PIN && dwParam != PP_SIGNATURE_PIN) return 0;
    return strcmp((const char *)pbData, pin) == 0;
}

BOOL CertSetCertificateContextProperty(void *pCertContext, unsigned dwPropId, unsigned dwFlags,
                                       void *pvData)
{
    return pCertContext != NULL && pvData != NULL;
}
