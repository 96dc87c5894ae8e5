/*
 * Stand-in for the terminal maker's native ECR.dll, which cannot be had here.
 * Built with gcc into libECR.so beside each assembly that loads it; Mono's
 * [DllImport("ECR.dll")] finds it there. It exports the two functions of the
 * library's DllImports, pack and parse, with the C calling convention.
 */
#include <string.h>

#define FS 0xFC
#define STX 0x02
#define ETX 0x03
#define FRAME_MAX 150

/* Two-letter command code for each transaction type, as CheckingTransactionType maps it back. */
static const struct { int type; const char *code; } codes[] = {
    {17, "A0"}, {0, "A1"}, {1, "A2"}, {8, "A3"}, {3, "A4"}, {9, "A5"}, {2, "A6"},
    {4, "A7"}, {5, "A8"}, {6, "A9"}, {10, "B1"}, {11, "B2"}, {12, "B3"}, {13, "B4"},
    {18, "B6"}, {19, "B7"}, {20, "B8"}, {21, "B9"}, {22, "C1"}, {23, "C2"}, {24, "C3"},
};

/*
 * Writes one request frame into szEcrBuffer:
 * STX, FS code, FS before each ';'-separated field of inputReqData, FS signature, FS ETX, LRC.
 * An unknown type or a frame over FRAME_MAX bytes leaves the buffer untouched.
 */
void pack(const char *inputReqData, int transactionType, const char *szSignature, unsigned char *szEcrBuffer)
{
    unsigned char frame[FRAME_MAX];
    const char *code = NULL;
    size_t n = 0, i, need;
    unsigned char lrc = 0;

    for (i = 0; i < sizeof codes / sizeof codes[0]; i++)
        if (codes[i].type == transactionType)
            code = codes[i].code;
    if (code == NULL)
        return;
    need = 1 + 3 + 1 + strlen(inputReqData) + 1 + strlen(szSignature) + 2 + 1;
    if (need > FRAME_MAX)
        return;

    frame[n++] = STX;
    frame[n++] = FS;
    frame[n++] = code[0];
    frame[n++] = code[1];
    frame[n++] = FS;
    for (i = 0; inputReqData[i] != '\0'; i++)
        frame[n++] = inputReqData[i] == ';' ? FS : (unsigned char)inputReqData[i];
    frame[n++] = FS;
    for (i = 0; szSignature[i] != '\0'; i++)
        frame[n++] = (unsigned char)szSignature[i];
    frame[n++] = FS;
    frame[n++] = ETX;
    for (i = 1; i < n; i++)
        lrc ^= frame[i];
    frame[n++] = lrc;
    memcpy(szEcrBuffer, frame, n);
}

/* Copies respData up to its first zero byte into szRespFields, each FS as ';', with a closing zero. */
void parse(const unsigned char *respData, unsigned char *szRespFields)
{
    size_t i;

    for (i = 0; respData[i] != 0; i++)
        szRespFields[i] = respData[i] == FS ? ';' : respData[i];
    szRespFields[i] = 0;
}
