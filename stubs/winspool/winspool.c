/* Bản thay thế winspool.drv (spooler in của Windows) cho đường in theo tên máy in của EscPosRaw ngoài Windows.
 * Máy in "TÊN" có khi tệp $WINSPOOL_GIA/TÊN tồn tại (mặc định thư mục ./winspool); mỗi tài liệu
 * (StartDocPrinter … EndDocPrinter) được nối vào cuối tệp đó. Chuỗi đến dạng UTF-16LE, BOOL là int 4 byte. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { char tep[4096]; unsigned char *dl; size_t n, cap; int dangIn; } MayIn;

/* UTF-16LE → UTF-8. */
static void sangUtf8(const uint16_t *s, char *ra, size_t max) {
    size_t k = 0;
    for (; s && *s && k + 4 < max; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); s++; }
        if (c < 0x80) ra[k++] = (char)c;
        else if (c < 0x800) { ra[k++] = (char)(0xC0 | c >> 6); ra[k++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { ra[k++] = (char)(0xE0 | c >> 12); ra[k++] = (char)(0x80 | (c >> 6 & 0x3F)); ra[k++] = (char)(0x80 | (c & 0x3F)); }
        else { ra[k++] = (char)(0xF0 | c >> 18); ra[k++] = (char)(0x80 | (c >> 12 & 0x3F)); ra[k++] = (char)(0x80 | (c >> 6 & 0x3F)); ra[k++] = (char)(0x80 | (c & 0x3F)); }
    }
    ra[k] = 0;
}

int OpenPrinter(const uint16_t *ten, void **h, void *macDinh) {
    (void)macDinh;
    char t[1024];
    sangUtf8(ten, t, sizeof t);
    *h = NULL;
    if (!t[0] || strchr(t, '/')) { errno = EINVAL; return 0; }
    const char *thuMuc = getenv("WINSPOOL_GIA");
    MayIn *m = calloc(1, sizeof *m);
    snprintf(m->tep, sizeof m->tep, "%s/%s", thuMuc && *thuMuc ? thuMuc : "winspool", t);
    FILE *f = fopen(m->tep, "rb");
    if (!f) { free(m); errno = ENOENT; return 0; }
    fclose(f);
    *h = m;
    return 1;
}

int ClosePrinter(void *h) { if (!h) return 0; free(((MayIn *)h)->dl); free(h); return 1; }

int StartDocPrinter(void *h, int muc, void *thongTin) {
    (void)muc; (void)thongTin;
    MayIn *m = h;
    if (!m || m->dangIn) { errno = EINVAL; return 0; }
    m->n = 0; m->dangIn = 1;
    return 1;
}

int StartPagePrinter(void *h) { return h && ((MayIn *)h)->dangIn; }
int EndPagePrinter(void *h) { return h && ((MayIn *)h)->dangIn; }

int WritePrinter(void *h, const void *buf, int soByte, int *daGhi) {
    MayIn *m = h;
    *daGhi = 0;
    if (!m || !m->dangIn || soByte < 0) { errno = EINVAL; return 0; }
    if (m->n + (size_t)soByte > m->cap) {
        size_t cap = (m->n + soByte) * 2;
        unsigned char *moi = realloc(m->dl, cap);
        if (!moi) { errno = ENOMEM; return 0; }
        m->dl = moi; m->cap = cap;
    }
    memcpy(m->dl + m->n, buf, soByte);
    m->n += soByte;
    *daGhi = soByte;
    return 1;
}

int EndDocPrinter(void *h) {
    MayIn *m = h;
    if (!m || !m->dangIn) { errno = EINVAL; return 0; }
    m->dangIn = 0;
    FILE *f = fopen(m->tep, "ab");
    if (!f) return 0;
    int ok = fwrite(m->dl, 1, m->n, f) == m->n;
    return fclose(f) == 0 && ok;
}

int AbortPrinter(void *h) { if (!h) return 0; ((MayIn *)h)->dangIn = 0; ((MayIn *)h)->n = 0; return 1; }
