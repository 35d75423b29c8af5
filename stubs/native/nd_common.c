/*
 * Shared code for the three stand-in native libraries, which stand in for the program's native
 * tree builder and its builds of PHYLIP dnaml and ClustalW: temporary folders, running a program,
 * reading alignments, rewriting Newick names, and driving Debian's dnaml (nd_run).
 */
#define _GNU_SOURCE
#include "nd_common.h"

#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <spawn.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

extern char **environ;

#define DNAML_PATH "/usr/lib/phylip/bin/dnaml"

/* ---- growing strings ---- */

typedef struct
{
    char *s;
    size_t len;
    size_t cap;
} sbuf;

static void sb_putn(sbuf *b, const char *s, size_t n)
{
    if (b->len + n + 1 > b->cap)
    {
        b->cap = (b->len + n + 1) * 2;
        b->s = realloc(b->s, b->cap);
    }
    memcpy(b->s + b->len, s, n);
    b->len += n;
    b->s[b->len] = 0;
}

static void sb_puts(sbuf *b, const char *s)
{
    sb_putn(b, s, strlen(s));
}

static void sb_printf(sbuf *b, const char *fmt, ...)
{
    char tmp[256];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(tmp, sizeof tmp, fmt, ap);
    va_end(ap);
    sb_puts(b, tmp);
}

char *nd_strdup(const char *s)
{
    return s ? strdup(s) : NULL;
}

/* Copy of s[0..n) without leading and trailing white space. */
static char *trimmed(const char *s, size_t n)
{
    while (n > 0 && isspace((unsigned char)*s))
    {
        s++;
        n--;
    }
    while (n > 0 && isspace((unsigned char)s[n - 1]))
    {
        n--;
    }
    return strndup(s, n);
}

/* ---- files and child processes ---- */

char *nd_tmpdir(void)
{
    const char *base = getenv("TMPDIR");
    char *dir;
    if (asprintf(&dir, "%s/nd.XXXXXX", base && *base ? base : "/tmp") < 0)
    {
        return NULL;
    }
    if (!mkdtemp(dir))
    {
        free(dir);
        return NULL;
    }
    return dir;
}

void nd_rmdir(char *dir)
{
    DIR *d = opendir(dir);
    struct dirent *e;
    char path[4096];
    while (d && (e = readdir(d)))
    {
        if (strcmp(e->d_name, ".") && strcmp(e->d_name, ".."))
        {
            snprintf(path, sizeof path, "%s/%s", dir, e->d_name);
            unlink(path);
        }
    }
    if (d)
    {
        closedir(d);
    }
    rmdir(dir);
    free(dir);
}

int nd_write(const char *dir, const char *name, const char *text)
{
    char path[4096];
    FILE *f;
    snprintf(path, sizeof path, "%s/%s", dir, name);
    f = fopen(path, "w");
    if (!f)
    {
        return -1;
    }
    fputs(text, f);
    return fclose(f);
}

char *nd_read(const char *dir, const char *name)
{
    char path[4096];
    sbuf b = {0};
    char chunk[8192];
    size_t got;
    FILE *f;
    snprintf(path, sizeof path, "%s/%s", dir, name);
    f = fopen(path, "r");
    if (!f)
    {
        return NULL;
    }
    sb_puts(&b, "");
    while ((got = fread(chunk, 1, sizeof chunk, f)) > 0)
    {
        sb_putn(&b, chunk, got);
    }
    fclose(f);
    return b.s;
}

/*
 * Runs the program at path (or name on PATH when path is not there) in dir, with the file dir/in
 * (or /dev/null) as standard input and dir/console.txt as standard and error output. Returns the
 * exit status, 128+signal when killed, or -1 when it could not start.
 */
int nd_spawn(const char *dir, const char *path, const char *name, char *const argv[],
             const char *in)
{
    posix_spawn_file_actions_t fa;
    char inpath[4096], outpath[4096];
    pid_t pid;
    int rc, status;
    snprintf(inpath, sizeof inpath, "%s/%s", dir, in ? in : "");
    snprintf(outpath, sizeof outpath, "%s/console.txt", dir);
    posix_spawn_file_actions_init(&fa);
    posix_spawn_file_actions_addopen(&fa, 0, in ? inpath : "/dev/null", O_RDONLY, 0);
    posix_spawn_file_actions_addopen(&fa, 1, outpath, O_WRONLY | O_CREAT | O_TRUNC, 0644);
    posix_spawn_file_actions_adddup2(&fa, 1, 2);
    posix_spawn_file_actions_addchdir_np(&fa, dir);
    if (access(path, X_OK) == 0)
    {
        rc = posix_spawn(&pid, path, &fa, NULL, argv, environ);
    }
    else
    {
        rc = posix_spawnp(&pid, name, &fa, NULL, argv, environ);
    }
    posix_spawn_file_actions_destroy(&fa);
    if (rc != 0)
    {
        return -1;
    }
    while (waitpid(pid, &status, 0) < 0)
    {
        if (errno != EINTR)
        {
            return -1;
        }
    }
    if (WIFEXITED(status))
    {
        return WEXITSTATUS(status);
    }
    return 128 + WTERMSIG(status);
}

/* ---- alignments ---- */

void nd_aln_add(nd_aln *a, const char *name, const char *seq)
{
    if (a->n == a->cap)
    {
        a->cap = a->cap ? a->cap * 2 : 8;
        a->names = realloc(a->names, a->cap * sizeof(char *));
        a->seqs = realloc(a->seqs, a->cap * sizeof(char *));
    }
    a->names[a->n] = strdup(name);
    a->seqs[a->n] = strdup(seq);
    if (a->n == 0)
    {
        a->nsites = (int)strlen(seq);
    }
    a->n++;
}

void nd_aln_free(nd_aln *a)
{
    for (int i = 0; i < a->n; i++)
    {
        free(a->names[i]);
        free(a->seqs[i]);
    }
    free(a->names);
    free(a->seqs);
    memset(a, 0, sizeof *a);
}

/* Next line of *p without its line end (malloc'd), or NULL at the end of the text. */
static char *next_line(const char **p)
{
    const char *s = *p, *e;
    if (!*s)
    {
        return NULL;
    }
    e = strchr(s, '\n');
    if (!e)
    {
        e = s + strlen(s);
    }
    *p = *e ? e + 1 : e;
    if (e > s && e[-1] == '\r')
    {
        e--;
    }
    return strndup(s, e - s);
}

/* Appends the non-blank characters of s to b. */
static void put_nonblank(sbuf *b, const char *s)
{
    for (; *s; s++)
    {
        if (!isspace((unsigned char)*s))
        {
            sb_putn(b, s, 1);
        }
    }
}

static int parse_fasta(const char *p, nd_aln *a)
{
    char *line, *name = NULL;
    sbuf seq = {0};
    while ((line = next_line(&p)))
    {
        if (line[0] == '>')
        {
            if (name)
            {
                nd_aln_add(a, name, seq.s ? seq.s : "");
                free(name);
            }
            name = trimmed(line + 1, strlen(line + 1));
            seq.len = 0;
            if (seq.s)
            {
                seq.s[0] = 0;
            }
        }
        else if (name)
        {
            put_nonblank(&seq, line);
        }
        free(line);
    }
    if (name)
    {
        nd_aln_add(a, name, seq.s ? seq.s : "");
        free(name);
    }
    free(seq.s);
    return 0;
}

/*
 * PHYLIP: "N L", then per taxon a 10-character name and the sequence, on one line or several. A
 * line of exactly 10+L characters is taken literally, a blank in it standing for an unknown base.
 */
static int parse_phylip(const char *p, nd_aln *a)
{
    char *end, *line;
    long n = strtol(p, &end, 10);
    long len = strtol(end, &end, 10);
    p = end;
    free(next_line(&p));
    for (long i = 0; i < n; i++)
    {
        sbuf seq = {0};
        char *name;
        size_t ll;
        sb_puts(&seq, "");
        do
        {
            line = next_line(&p);
        } while (line && !*line && (free(line), 1));
        if (!line)
        {
            free(seq.s);
            return -1;
        }
        ll = strlen(line);
        name = trimmed(line, ll < 10 ? ll : 10);
        if (ll == (size_t)(10 + len))
        {
            for (char *c = line + 10; *c; c++)
            {
                sb_putn(&seq, *c == ' ' ? "?" : c, 1);
            }
        }
        else
        {
            put_nonblank(&seq, ll > 10 ? line + 10 : "");
            while ((long)seq.len < len && (free(line), line = next_line(&p)))
            {
                put_nonblank(&seq, line);
            }
        }
        free(line);
        nd_aln_add(a, name, seq.s);
        free(name);
        free(seq.s);
    }
    return 0;
}

/* Reads FASTA or PHYLIP text; 0 when it holds at least one row and all rows have one length. */
int nd_aln_parse(const char *text, nd_aln *a)
{
    const char *p = text;
    int rc;
    memset(a, 0, sizeof *a);
    while (isspace((unsigned char)*p))
    {
        p++;
    }
    if (*p == '>')
    {
        rc = parse_fasta(p, a);
    }
    else if (isdigit((unsigned char)*p))
    {
        rc = parse_phylip(p, a);
    }
    else
    {
        rc = -1;
    }
    if (rc == 0 && a->n == 0)
    {
        rc = -1;
    }
    for (int i = 0; rc == 0 && i < a->n; i++)
    {
        if ((int)strlen(a->seqs[i]) != a->nsites)
        {
            rc = -1;
        }
    }
    return rc;
}

/* ---- Newick ---- */

/* Returned by a label map to drop a leaf. */
static const char DROP[] = "";

typedef const char *(*label_map)(void *ctx, const char *label);

/*
 * Rewrites a Newick tree onto one line: every leaf label goes through map (NULL = unknown label,
 * the rewrite fails; DROP = the leaf, its length and one comma are left out), internal labels,
 * comments and blanks are dropped, lengths are kept.
 */
static char *newick_rewrite(const char *p, label_map map, void *ctx)
{
    sbuf out = {0};
    int leaf = 1;
    sb_puts(&out, "");
    while (*p && *p != ';')
    {
        if (isspace((unsigned char)*p))
        {
            p++;
        }
        else if (*p == '[')
        {
            p = strchr(p, ']');
            p = p ? p + 1 : "";
        }
        else if (*p == '(' || *p == ',' || *p == ')')
        {
            leaf = *p != ')';
            sb_putn(&out, p++, 1);
        }
        else if (*p == ':')
        {
            for (; *p && !strchr(",();", *p); p++)
            {
                if (!isspace((unsigned char)*p))
                {
                    sb_putn(&out, p, 1);
                }
            }
        }
        else
        {
            const char *start = p;
            char *label;
            const char *to;
            while (*p && !strchr(":,();[", *p))
            {
                p++;
            }
            label = trimmed(start, p - start);
            to = leaf ? map(ctx, label) : DROP;
            free(label);
            if (!to)
            {
                free(out.s);
                return NULL;
            }
            if (leaf && to == DROP)
            {
                while (isspace((unsigned char)*p))
                {
                    p++;
                }
                if (*p == ':')
                {
                    p += strcspn(p, ",();");
                }
                if (out.len > 0 && out.s[out.len - 1] == ',')
                {
                    out.s[--out.len] = 0;
                }
                else if (*p == ',')
                {
                    p++;
                }
            }
            else
            {
                sb_puts(&out, to);
            }
            leaf = 0;
        }
    }
    sb_puts(&out, ";");
    return out.s;
}

/* ---- dnaml ---- */

typedef struct
{
    const nd_aln *a;
    int dup;            /* index of the added copy of row 2 when there are only 2 rows, else -1 */
    char **token;       /* stand-in names t1..tn given to dnaml */
    char **display;     /* names written in the result */
    int *seen;
    int bad;            /* the seed names a taxon that is not there */
} taxa;

/*
 * Seed label -> token: the name itself, or a name cut to PHYLIP's 10 characters, whose full name
 * the seed gives back. An unknown label is dropped and marks the seed as unusable.
 */
static const char *seed_map(void *ctx, const char *label)
{
    taxa *t = ctx;
    int hit = -1;
    for (int i = 0; i < t->a->n && hit < 0; i++)
    {
        if (!t->seen[i] && !strcmp(t->a->names[i], label))
        {
            hit = i;
        }
    }
    for (int i = 0; i < t->a->n && hit < 0; i++)
    {
        if (!t->seen[i] && strlen(t->a->names[i]) == 10 && !strncmp(t->a->names[i], label, 10))
        {
            hit = i;
        }
    }
    if (hit < 0)
    {
        t->bad = 1;
        return DROP;
    }
    t->seen[hit] = 1;
    free(t->display[hit]);
    t->display[hit] = strdup(label);
    return t->token[hit];
}

/* Token -> name written in the result. */
static int token_index(const taxa *t, const char *label)
{
    char *end;
    long k;
    if (label[0] != 't')
    {
        return -1;
    }
    k = strtol(label + 1, &end, 10);
    if (*end || k < 1 || k > t->a->n + (t->dup >= 0))
    {
        return -1;
    }
    return (int)k - 1;
}

static const char *out_map(void *ctx, const char *label)
{
    taxa *t = ctx;
    int i = token_index(t, label);
    if (i < 0)
    {
        return NULL;
    }
    return i == t->dup ? DROP : t->display[i];
}

/* Reads dnaml's ancestral block (option 5) into FASTA: ">node<k>" for interior nodes. */
static char *parse_hypseq(const char *outfile, const taxa *t)
{
    const char *p = strstr(outfile, "Probable sequences at interior nodes:");
    char **labels = NULL;
    sbuf *seqs = NULL;
    int n = 0;
    sbuf fasta = {0};
    char *line;
    if (!p || !(p = strstr(p, "Reconstructed sequence")))
    {
        return NULL;
    }
    free(next_line(&p));
    while ((line = next_line(&p)))
    {
        if (line[0] && line[0] != ' ')
        {
            free(line);
            break;
        }
        if (strlen(line) > 13)
        {
            char *label = trimmed(line, 13);
            int k = 0;
            if (isdigit((unsigned char)label[0]))
            {
                char *node;
                if (asprintf(&node, "node%s", label) >= 0)
                {
                    free(label);
                    label = node;
                }
            }
            else if ((k = token_index(t, label)) >= 0)
            {
                free(label);
                label = strdup(k == t->dup ? "" : t->display[k]);
            }
            for (k = 0; k < n && strcmp(labels[k], label); k++)
            {
            }
            if (k == n)
            {
                labels = realloc(labels, (n + 1) * sizeof(char *));
                seqs = realloc(seqs, (n + 1) * sizeof(sbuf));
                labels[n] = label;
                memset(&seqs[n], 0, sizeof(sbuf));
                n++;
            }
            else
            {
                free(label);
            }
            put_nonblank(&seqs[k], line + 13);
        }
        free(line);
    }
    sb_puts(&fasta, "");
    for (int k = 0; k < n; k++)
    {
        if (labels[k][0])
        {
            sb_printf(&fasta, ">%s\n", labels[k]);
            sb_puts(&fasta, seqs[k].s ? seqs[k].s : "");
            sb_puts(&fasta, "\n");
        }
        free(labels[k]);
        free(seqs[k].s);
    }
    free(labels);
    free(seqs);
    return fasta.s;
}

void nd_result_free(nd_result *r)
{
    free(r->newick);
    free(r->outfile);
    free(r->hypseq);
    free(r->console);
    memset(r, 0, sizeof *r);
}

/* The options dnaml is given, read from "U;L;O=1;C=2 1 3;R1=cv k;R2=cv k f;T=x;5;G;S". */
typedef struct
{
    int user, lengths, outgroup, hyp, global, slow, gamma;
    char ratio[64];
    char cats[512];
    char gam[128];
} options;

static int parse_options(const char *opts, options *o)
{
    char *copy = strdup(opts ? opts : ""), *save = NULL, *tok;
    int rc = 0;
    memset(o, 0, sizeof *o);
    for (tok = strtok_r(copy, ";", &save); tok && rc == 0; tok = strtok_r(NULL, ";", &save))
    {
        char *t = trimmed(tok, strlen(tok));
        if (!*t)
        {
        }
        else if (!strcmp(t, "U"))
        {
            o->user = 1;
        }
        else if (!strcmp(t, "L"))
        {
            o->lengths = 1;
        }
        else if (!strcmp(t, "5"))
        {
            o->hyp = 1;
        }
        else if (!strcmp(t, "G"))
        {
            o->global = 1;
        }
        else if (!strcmp(t, "S"))
        {
            o->slow = 1;
        }
        else if (!strncmp(t, "O=", 2) && atoi(t + 2) > 0)
        {
            o->outgroup = atoi(t + 2);
        }
        else if (!strncmp(t, "T=", 2))
        {
            snprintf(o->ratio, sizeof o->ratio, "%s", t + 2);
        }
        else if (!strncmp(t, "C=", 2))
        {
            snprintf(o->cats, sizeof o->cats, "%s", t + 2);
        }
        else if (!strncmp(t, "R1=", 3) || !strncmp(t, "R2=", 3))
        {
            o->gamma = t[1] - '0';
            snprintf(o->gam, sizeof o->gam, "%s", t + 3);
        }
        else
        {
            rc = -1;
        }
        free(t);
    }
    free(copy);
    return rc;
}

/*
 * Runs dnaml on the alignment a. opts as above; weights and cats are the weights and categories
 * file contents; rates (if any) give the category rates when opts has no C=. With U and a seed
 * tree naming every taxon, the seed is evaluated; a seed that cannot be used (a taxon missing,
 * an unknown name) gives a full search instead. Two taxa are run with a copy of the second, which
 * is dropped from the result.
 */
int nd_run(const char *opts, const char *weights, const char *cats, const double *rates,
           int nrates, const nd_aln *a, const char *seed, nd_result *res)
{
    options o;
    taxa t;
    sbuf in = {0}, ans = {0};
    char *tree = NULL, *dir, *outtree;
    int ntax, rc = ND_OK, status;
    char *argv[] = {"dnaml", NULL};

    memset(res, 0, sizeof *res);
    if (parse_options(opts, &o) || a->n < 2)
    {
        return ND_BAD_INPUT;
    }
    for (int i = 0; i < a->n; i++)
    {
        if ((int)strlen(a->seqs[i]) != a->nsites)
        {
            return ND_BAD_INPUT;
        }
    }
    if (!o.cats[0] && rates && nrates > 0)
    {
        int k = snprintf(o.cats, sizeof o.cats, "%d", nrates);
        for (int i = 0; i < nrates && k < (int)sizeof o.cats; i++)
        {
            k += snprintf(o.cats + k, sizeof o.cats - k, " %g", rates[i]);
        }
    }
    if (o.cats[0] && !cats)
    {
        return ND_BAD_INPUT;
    }

    ntax = a->n == 2 ? 3 : a->n;
    t.a = a;
    t.dup = a->n == 2 ? 2 : -1;
    t.token = calloc(ntax, sizeof(char *));
    t.display = calloc(ntax, sizeof(char *));
    t.seen = calloc(ntax, sizeof(int));
    t.bad = 0;
    for (int i = 0; i < ntax; i++)
    {
        if (asprintf(&t.token[i], "t%d", i + 1) < 0)
        {
            t.token[i] = NULL;
        }
        t.display[i] = strdup(i < a->n ? a->names[i] : "");
    }

    /* The seed's names are used even when the seed itself cannot be. */
    if (o.user && seed)
    {
        tree = newick_rewrite(seed, seed_map, &t);
        for (int i = 0; i < a->n; i++)
        {
            t.bad |= !t.seen[i];
        }
        if (t.bad || a->n < 3)
        {
            free(tree);
            tree = NULL;
        }
    }
    if (!tree)
    {
        o.user = 0;
        o.lengths = 0;
    }

    sb_printf(&in, "%d %d\n", ntax, a->nsites);
    for (int i = 0; i < ntax; i++)
    {
        const char *s = a->seqs[i < a->n ? i : 1];
        sb_printf(&in, "%-10s", t.token[i]);
        for (; *s; s++)
        {
            sb_putn(&in, strchr("ACGTUMRWSYKVHDBNXO?-acgtumrwsykvhdbnxo", *s) ? s : "?", 1);
        }
        sb_puts(&in, "\n");
    }

    sb_puts(&ans, "0\n2\n");
    if (o.user)
    {
        sb_puts(&ans, "U\n");
    }
    if (o.lengths)
    {
        sb_puts(&ans, "L\n");
    }
    if (o.outgroup)
    {
        sb_printf(&ans, "O\n%d\n", o.outgroup);
    }
    if (o.ratio[0])
    {
        sb_printf(&ans, "T\n%s\n", o.ratio);
    }
    if (o.cats[0])
    {
        char *rest;
        long k = strtol(o.cats, &rest, 10);
        sb_printf(&ans, "C\n%ld\n", k);
        sb_puts(&ans, rest);
        sb_puts(&ans, "\n");
    }
    if (weights)
    {
        sb_puts(&ans, "W\n");
    }
    if (o.gamma)
    {
        sb_puts(&ans, o.gamma == 2 ? "R\nR\n" : "R\n");
    }
    if (o.hyp)
    {
        sb_puts(&ans, "5\n");
    }
    if (o.global)
    {
        sb_puts(&ans, "G\n");
    }
    if (o.slow)
    {
        sb_puts(&ans, "S\n");
    }
    sb_puts(&ans, "Y\n");
    if (o.gamma)
    {
        for (char *c = o.gam; *c; c++)
        {
            if (*c == ' ')
            {
                *c = '\n';
            }
        }
        sb_puts(&ans, o.gam);
        sb_puts(&ans, "\n");
    }

    dir = nd_tmpdir();
    if (!dir)
    {
        rc = ND_FAILED;
    }
    else
    {
        nd_write(dir, "infile", in.s);
        nd_write(dir, "answers", ans.s);
        if (tree)
        {
            nd_write(dir, "intree", tree);
        }
        if (weights)
        {
            nd_write(dir, "weights", weights);
        }
        if (cats)
        {
            nd_write(dir, "categories", cats);
        }
        status = nd_spawn(dir, DNAML_PATH, "dnaml", argv, "answers");
        outtree = nd_read(dir, "outtree");
        res->outfile = nd_read(dir, "outfile");
        res->console = nd_read(dir, "console.txt");
        if (status == 0 && outtree && *outtree && res->outfile)
        {
            const char *l = NULL;
            for (const char *q = res->outfile; (q = strstr(q, "Ln Likelihood =")); q++)
            {
                l = q;
            }
            res->newick = newick_rewrite(outtree, out_map, &t);
            res->like = l ? strtod(l + strlen("Ln Likelihood ="), NULL) : 0;
            if (o.hyp)
            {
                res->hypseq = parse_hypseq(res->outfile, &t);
            }
        }
        if (!res->newick)
        {
            rc = ND_FAILED;
        }
        free(outtree);
        nd_rmdir(dir);
    }
    for (int i = 0; i < ntax; i++)
    {
        free(t.token[i]);
        free(t.display[i]);
    }
    free(t.token);
    free(t.display);
    free(t.seen);
    free(tree);
    free(in.s);
    free(ans.s);
    return rc;
}
