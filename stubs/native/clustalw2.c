/*
 * libclustalw2.dll.so: stands in for the program's build of ClustalW as a library,
 * "clustalw2.dll" (run_clustalw in CalriVan/src/ClustalWrapper.cs). The work is done by
 * Debian's clustalw program, run in a fresh temporary folder.
 */
#define _GNU_SOURCE
#include "nd_common.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define CLUSTALW_PATH "/usr/bin/clustalw"

/* Appends s to *out (a malloc'd string). */
static void append(char **out, const char *s)
{
    size_t n = *out ? strlen(*out) : 0;
    *out = realloc(*out, n + strlen(s) + 1);
    strcpy(*out + n, s);
}

/*
 * Aligns the FASTA records of input (gaps in them are dropped first). The aligned rows come back
 * as FASTA, one line per row, in input order under the input names. 0 success; a positive value
 * is the buffer size the result needs; -1 an error. options: extra clustalw arguments, separated
 * by blanks or ';' (a leading '-' is added where missing).
 */
ND_EXPORT int run_clustalw(const char *options, const char *input, char *out, int len)
{
    nd_aln a = {0}, b = {0};
    char *in = NULL, *text = NULL, *dir, *result, *opts, *save = NULL;
    char *argv[64] = {"clustalw", "-INFILE=in.fa", "-OUTFILE=out.fa", "-OUTPUT=FASTA",
                      "-TYPE=DNA", "-OUTORDER=INPUT", "-QUIET"};
    int argc = 7, rc = -1, status;
    if (!input || (nd_aln_parse(input, &a) && a.n == 0))
    {
        nd_aln_free(&a);
        return -1;
    }
    for (int i = 0; i < a.n; i++)
    {
        char *s = a.seqs[i], *d = s;
        for (; *s; s++)
        {
            if (*s != '-' && *s != '.')
            {
                *d++ = *s;
            }
        }
        *d = 0;
    }
    if (a.n == 1)
    {
        nd_aln_add(&b, "S1", a.seqs[0]);
        status = 0;
    }
    else
    {
        for (int i = 0; i < a.n; i++)
        {
            char head[32];
            snprintf(head, sizeof head, ">S%d\n", i + 1);
            append(&in, head);
            append(&in, a.seqs[i]);
            append(&in, "\n");
        }
        opts = nd_strdup(options ? options : "");
        for (char *t = strtok_r(opts, " \t\r\n;", &save); t && argc < 62;
             t = strtok_r(NULL, " \t\r\n;", &save))
        {
            if (asprintf(&argv[argc], "%s%s", t[0] == '-' ? "" : "-", t) >= 0)
            {
                argc++;
            }
        }
        argv[argc] = NULL;
        status = -1;
        dir = nd_tmpdir();
        if (dir)
        {
            nd_write(dir, "in.fa", in);
            status = nd_spawn(dir, CLUSTALW_PATH, "clustalw", argv, NULL);
            result = nd_read(dir, "out.fa");
            if (status != 0 || !result || nd_aln_parse(result, &b))
            {
                status = -1;
            }
            free(result);
            nd_rmdir(dir);
        }
        while (argc > 7)
        {
            free(argv[--argc]);
        }
        free(opts);
    }
    if (status == 0 && b.n == a.n)
    {
        rc = 0;
        for (int i = 0; i < b.n && rc == 0; i++)
        {
            char name[32];
            snprintf(name, sizeof name, "S%d", i + 1);
            if (strcmp(b.names[i], name))
            {
                rc = -1;
            }
            append(&text, ">");
            append(&text, a.names[i]);
            append(&text, "\n");
            append(&text, b.seqs[i]);
            append(&text, "\n");
        }
    }
    if (rc == 0 && (int)strlen(text) + 1 > len)
    {
        rc = (int)strlen(text) + 1;
    }
    else if (rc == 0)
    {
        strcpy(out, text);
    }
    free(text);
    free(in);
    nd_aln_free(&a);
    nd_aln_free(&b);
    return rc;
}
