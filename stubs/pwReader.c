/* Stand-in for the Ingenico card reader (pwIngenico.dll) and the Citrix virtual channel
 * (pwCitrixVcCom.dll), devices that can't be had here: just the two functions that pwEpicReader calls.
 * The card comes from the environment variable PW_CARD (track-2 style PAN=YYMM), and is approved
 * when its number passes the Luhn check, as the gateway stand-in does. Answers are made with malloc:
 * the caller frees them. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static void xml_value(const char *xml, const char *tag, char *out, size_t size)
{
    char open[64], close[64];
    const char *start, *end;
    size_t len = 0;
    snprintf(open, sizeof open, "<%s>", tag);
    snprintf(close, sizeof close, "</%s>", tag);
    start = strstr(xml, open);
    end = strstr(xml, close);
    if (start && end && end > start)
    {
        start += strlen(open);
        len = (size_t)(end - start) < size - 1 ? (size_t)(end - start) : size - 1;
        memcpy(out, start, len);
    }
    out[len] = '\0';
}

static int passes_luhn(const char *number, size_t length)
{
    int sum = 0;
    size_t i;
    if (length < 13)
        return 0;
    for (i = 0; i < length; i++)
    {
        int digit = number[length - 1 - i] - '0';
        if (digit < 0 || digit > 9)
            return 0;
        if (i % 2 == 1)
            digit = digit * 2 > 9 ? digit * 2 - 9 : digit * 2;
        sum += digit;
    }
    return sum % 10 == 0;
}

struct card_result
{
    int approved;
    char trace[64], authcode[7], token[80], expiry[5], first_four[5], last_four[5];
};

/* Reads PW_CARD and decides on it; returns 0 when no card was presented. */
static int read_card(const char *param, struct card_result *r)
{
    const char *card = getenv("PW_CARD");
    const char *equals;
    char request_token[8], transtype[32];
    size_t pan_length;
    unsigned long code = 0;
    const char *p;

    memset(r, 0, sizeof *r);
    if (card == NULL || *card == '\0')
        return 0;
    equals = strchr(card, '=');
    pan_length = equals ? (size_t)(equals - card) : strlen(card);
    r->approved = passes_luhn(card, pan_length);
    if (equals)
        snprintf(r->expiry, sizeof r->expiry, "%.4s", equals + 1);
    snprintf(r->first_four, sizeof r->first_four, "%.4s", card);
    if (pan_length >= 4)
        snprintf(r->last_four, sizeof r->last_four, "%.4s", card + pan_length - 4);
    xml_value(param, "PWTRACE", r->trace, sizeof r->trace);
    for (p = param; *p; p++)
        code = (code * 31 + (unsigned char)*p) % 1000000;
    snprintf(r->authcode, sizeof r->authcode, "%06lu", code);
    xml_value(param, "e_requesttoken", request_token, sizeof request_token);
    xml_value(param, "TRANSTYPE", transtype, sizeof transtype);
    if (strcmp(request_token, "1") == 0 || strcmp(transtype, "STORETOKEN") == 0)
        snprintf(r->token, sizeof r->token, "TK%s", r->trace);
    return 1;
}

static char *copy_of(const char *text)
{
    char *out = malloc(strlen(text) + 1);
    if (out)
        strcpy(out, text);
    return out;
}

char *Ext_Ingenico_ProcessOnDemand(const char *param)
{
    struct card_result r;
    char out[512];
    if (!read_card(param, &r))
        return copy_of("<RESULT>ERROR</RESULT><ERRORMESSAGE>READER TIMEOUT: NO CARD PRESENTED</ERRORMESSAGE><ERRORCODE>317</ERRORCODE>");
    if (!r.approved)
        return copy_of("<RESULT>DECLINED</RESULT><ERRORMESSAGE>INVALID CARD NUMBER</ERRORMESSAGE>");
    snprintf(out, sizeof out, "<RESULT>APPROVAL</RESULT><PWUNIQUEID>%s</PWUNIQUEID><AUTHCODE>%s</AUTHCODE>%s%s%s",
             r.trace, r.authcode, *r.token ? "<PWTOKEN>" : "", r.token, *r.token ? "</PWTOKEN>" : "");
    return copy_of(out);
}

char *Ext_CitrixVCCom_Send_TransactionRequest(const char *param)
{
    struct card_result r;
    char connect_to[256], out[512];
    xml_value(param, "CONNECTTO", connect_to, sizeof connect_to);
    if (strcmp(connect_to, "localhost") != 0 && strcmp(connect_to, "127.0.0.1") != 0)
        return copy_of("INITIALIZE_ERROR");
    if (!read_card(param, &r))
        return copy_of("PROCESS_TIMEOUT");
    snprintf(out, sizeof out,
             "e_status=%s\ne_transactionid=%s\ne_authcode=%s\ne_message=%s\ne_token=%s\nISDEBIT=0\nEXPYYMM=%s\nFIRSTFOUR=%s\nLASTFOUR=%s\n",
             r.approved ? "approved" : "declined", r.approved ? r.trace : "", r.approved ? r.authcode : "",
             r.approved ? "APPROVED" : "INVALID CARD NUMBER", r.approved ? r.token : "", r.expiry, r.first_four, r.last_four);
    return copy_of(out);
}
