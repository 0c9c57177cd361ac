/* A small working replacement for the native text_processing_rs library (inverse text
 * normalisation), which no registry reached here serves. It holds only the three calls
 * Fenvavik.Core's NemoTextProcessing makes and does only what InverseTextNormalizer asks of it:
 * spelled-out English numbers become digits ("two thousand and twenty four" -> 2024, "three
 * point one four" -> 3.14, "fifty percent" -> "50 %"), each spoken symbol word becomes its
 * symbol with the spaces around it kept, and every other word, masked ones included, passes
 * through unchanged. Words are split on single spaces, as the masking splits them. On Windows
 * the real engine's library sits beside the app instead. */
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <stdio.h>

enum Kind { NONE, ZERO, UNIT, TEEN, TENS, HUNDRED, SCALE, AND, POINT };

typedef struct { const char *s; size_t pre, core, len; } Word; /* core starts at s + pre */

typedef struct { char *p; size_t n, cap; } Buf;

static const char *Small[] = { "zero", "one", "two", "three", "four", "five", "six", "seven",
    "eight", "nine", "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen",
    "seventeen", "eighteen", "nineteen" };
static const char *Tens[] = { "twenty", "thirty", "forty", "fifty", "sixty", "seventy",
    "eighty", "ninety" };
static const char *Scales[] = { "thousand", "million", "billion" };
static const char *Symbols[][2] = { { "period", "." }, { "dot", "." }, { "dash", "-" },
    { "colon", ":" }, { "semicolon", ";" }, { "pipe", "|" }, { "slash", "/" },
    { "backslash", "\\" }, { "plus", "+" }, { "hash", "#" }, { "equals", "=" },
    { "asterisk", "*" }, { "underscore", "_" }, { "tilde", "~" }, { "ampersand", "&" },
    { "caret", "^" } };

static void put(Buf *b, const char *s, size_t n)
{
    if (b->n + n + 1 > b->cap)
    {
        b->cap = (b->n + n + 1) * 2;
        b->p = realloc(b->p, b->cap);
    }
    memcpy(b->p + b->n, s, n);
    b->n += n;
    b->p[b->n] = '\0';
}

static void put_number(Buf *b, long long v)
{
    char digits[24];
    put(b, digits, (size_t)snprintf(digits, sizeof digits, "%lld", v));
}

static int same(const char *word, const char *s, size_t n)
{
    return strlen(word) == n && strncasecmp(word, s, n) == 0;
}

static int lookup(const char **list, size_t count, const char *s, size_t n)
{
    for (size_t i = 0; i < count; i++)
        if (same(list[i], s, n))
            return (int)i;
    return -1;
}

/* What a word's core is as part of a number, and its value. "twenty-four" counts as one tens word. */
static enum Kind kind_of(const Word *w, long long *v)
{
    const char *s = w->s + w->pre, *dash = memchr(s, '-', w->core);
    size_t n = w->core;
    int i;
    if ((i = lookup(Small, 20, s, n)) >= 0)
        return *v = i, i == 0 ? ZERO : i < 10 ? UNIT : TEEN;
    if ((i = lookup(Tens, 8, s, n)) >= 0)
        return *v = (i + 2) * 10, TENS;
    if (dash && (i = lookup(Tens, 8, s, (size_t)(dash - s))) >= 0)
    {
        int unit = lookup(Small, 10, dash + 1, n - (size_t)(dash - s) - 1);
        if (unit > 0)
            return *v = (i + 2) * 10 + unit, TENS;
    }
    if ((i = lookup(Scales, 3, s, n)) >= 0)
        return *v = i == 0 ? 1000 : i == 1 ? 1000000 : 1000000000, SCALE;
    if (same("hundred", s, n))
        return HUNDRED;
    if (same("and", s, n))
        return AND;
    if (same("point", s, n))
        return POINT;
    return NONE;
}

/* A word that can go on a run: no punctuation before it. */
static enum Kind next_kind(const Word *w, size_t n, size_t j, long long *v)
{
    return j < n && w[j].pre == 0 ? kind_of(&w[j], v) : NONE;
}

/* Writes the number run that starts at word i, if any, and returns the index after it. Spoken
 * numbers that can't add up into one cardinal are written side by side ("eighty eighty" -> 8080). */
static size_t number_run(const Word *w, size_t n, size_t i, Buf *out)
{
    long long total = 0, cur = 0, scale = 0, v = 0;
    enum Kind last = NONE;
    size_t j = i;
    for (; j < n && (j == i || w[j].pre == 0); j++)
    {
        enum Kind k = kind_of(&w[j], &v);
        if (k == NONE)
            break;
        if (k == AND || k == POINT)
        {
            long long next;
            enum Kind after = w[j].len > w[j].pre + w[j].core ? NONE : next_kind(w, n, j + 1, &next);
            if (k == AND && (last == HUNDRED || last == SCALE) && (after == UNIT || after == TEEN || after == TENS))
            {
                last = AND;
                continue;
            }
            if (k == POINT && last != NONE && (after == ZERO || after == UNIT))
            {
                put_number(out, total + cur);
                put(out, ".", 1);
                while (j + 1 < n && ((after = next_kind(w, n, j + 1, &next)) == ZERO || after == UNIT))
                {
                    put_number(out, next);
                    j++;
                    if (w[j].len > w[j].pre + w[j].core)
                        break;
                }
                last = NONE;
                j++;
            }
            break;
        }
        int fits = k == ZERO ? last == NONE
            : k == HUNDRED ? (last == UNIT || last == TEEN || last == TENS) && cur > 0 && cur < 100
            : k == SCALE ? last != NONE && last != ZERO && last != AND && cur > 0 && (scale == 0 || v < scale)
            : last == NONE || last == HUNDRED || last == SCALE || last == AND
                || (k == UNIT && last == TENS && cur % 10 == 0);
        if (!fits)
        {
            if (k == HUNDRED || k == SCALE || last == NONE)
                break;
            put_number(out, total + cur);
            total = cur = scale = 0;
        }
        if (j == i)
            put(out, w[j].s, w[j].pre);
        if (k == HUNDRED)
            cur *= 100;
        else if (k == SCALE)
            total += cur * v, cur = 0, scale = v;
        else
            cur += v;
        last = k;
        if (w[j].len > w[j].pre + w[j].core)
        {
            j++;
            break;
        }
    }
    if (last != NONE)
        put_number(out, total + cur);
    if (j == i)
        return i;
    const Word *end = &w[j - 1];
    put(out, end->s + end->pre + end->core, end->len - end->pre - end->core);
    if (end->len == end->pre + end->core && j < n && w[j].pre == 0 && same("percent", w[j].s, w[j].core))
    {
        put(out, " %", 2);
        put(out, w[j].s + w[j].core, w[j].len - w[j].core);
        j++;
    }
    return j;
}

static int is_core(unsigned char c)
{
    return c >= 0x80 || (c >= '0' && c <= '9') || ((c | 0x20) >= 'a' && (c | 0x20) <= 'z');
}

char *nemo_normalize_sentence(const char *input)
{
    if (!input)
        return NULL;
    size_t n = 1;
    for (const char *c = input; *c; c++)
        n += *c == ' ';
    Word *words = calloc(n, sizeof *words);
    const char *s = input;
    for (size_t i = 0; i < n; i++)
    {
        const char *space = strchr(s, ' ');
        Word *w = &words[i];
        w->s = s;
        w->len = space ? (size_t)(space - s) : strlen(s);
        while (w->pre < w->len && !is_core((unsigned char)s[w->pre]))
            w->pre++;
        w->core = w->len - w->pre;
        while (w->core > 0 && !is_core((unsigned char)s[w->pre + w->core - 1]))
            w->core--;
        s += w->len + 1;
    }

    Buf out = { 0 };
    put(&out, "", 0);
    for (size_t i = 0; i < n;)
    {
        if (i > 0)
            put(&out, " ", 1);
        size_t next = number_run(words, n, i, &out);
        if (next > i)
        {
            i = next;
            continue;
        }
        const Word *w = &words[i++];
        size_t k = 0;
        while (k < sizeof Symbols / sizeof *Symbols && !same(Symbols[k][0], w->s + w->pre, w->core))
            k++;
        if (k == sizeof Symbols / sizeof *Symbols)
        {
            put(&out, w->s, w->len);
            continue;
        }
        put(&out, w->s, w->pre);
        put(&out, Symbols[k][1], 1);
        put(&out, w->s + w->pre + w->core, w->len - w->pre - w->core);
    }
    free(words);
    return out.p;
}

void nemo_free_string(char *s)
{
    free(s);
}

const char *nemo_version(void)
{
    return "text_processing_rs replacement 0.1 (Fenvavik stubs: numbers and symbol words)";
}
