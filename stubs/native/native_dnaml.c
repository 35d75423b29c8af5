/*
 * libNativeDnaml.so: stands in for the program's native tree builder "NativeDnaml" (the GeneTree
 * handle API and run_dnaml of CalriVan/src/NativeMethods.cs). Trees are made by Debian's
 * PHYLIP dnaml through nd_run. Returned strings stay owned by the handle (get_seq's copy is freed
 * by free_seq).
 */
#define _GNU_SOURCE
#include "nd_common.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
    nd_aln aln;
    char *opts;
    char *weights;
    char *cats;
    char *usertree;
    double *rates;
    int nrates;
    int batching;
    char *newick;
    double like;
    char *hypseq;
    char *prev_newick;
    double prev_like;
} gene_tree;

/* Copies s into buf when it fits in len bytes with its NUL; never a cut string. */
static int put(char *buf, int len, const char *s)
{
    if ((int)strlen(s) >= len)
    {
        return ND_TOO_SMALL;
    }
    strcpy(buf, s);
    return ND_OK;
}

/* Runs dnaml on the handle's rows; on success the tree, likelihood and ancestors replace its own. */
static int build(gene_tree *h, const char *extra)
{
    nd_result r;
    char *opts;
    int rc;
    if (asprintf(&opts, "%s;%s;%s", h->opts ? h->opts : "", h->usertree ? "U" : "", extra) < 0)
    {
        return ND_FAILED;
    }
    rc = nd_run(opts, h->weights, h->cats, h->rates, h->nrates, &h->aln, h->usertree, &r);
    free(opts);
    if (rc == ND_OK)
    {
        free(h->newick);
        free(h->hypseq);
        h->newick = r.newick;
        h->like = r.like;
        h->hypseq = r.hypseq;
        r.newick = r.hypseq = NULL;
    }
    nd_result_free(&r);
    return rc;
}

ND_EXPORT void print_line(const char *str)
{
    puts(str ? str : "");
}

ND_EXPORT void *NewGeneTree1(int capacity, const char *options)
{
    gene_tree *h = calloc(1, sizeof *h);
    (void)capacity;
    h->opts = nd_strdup(options);
    return h;
}

ND_EXPORT void *CloneGeneTree(void *inst)
{
    gene_tree *s = inst, *h;
    if (!s)
    {
        return NULL;
    }
    h = calloc(1, sizeof *h);
    for (int i = 0; i < s->aln.n; i++)
    {
        nd_aln_add(&h->aln, s->aln.names[i], s->aln.seqs[i]);
    }
    h->opts = nd_strdup(s->opts);
    h->weights = nd_strdup(s->weights);
    h->cats = nd_strdup(s->cats);
    h->usertree = nd_strdup(s->usertree);
    if (s->nrates > 0)
    {
        h->rates = malloc(s->nrates * sizeof(double));
        memcpy(h->rates, s->rates, s->nrates * sizeof(double));
    }
    h->nrates = s->nrates;
    h->batching = s->batching;
    h->newick = nd_strdup(s->newick);
    h->like = s->like;
    h->hypseq = nd_strdup(s->hypseq);
    h->prev_newick = nd_strdup(s->prev_newick);
    h->prev_like = s->prev_like;
    return h;
}

ND_EXPORT void DeleteGeneTree(void *inst)
{
    gene_tree *h = inst;
    if (!h)
    {
        return;
    }
    nd_aln_free(&h->aln);
    free(h->opts);
    free(h->weights);
    free(h->cats);
    free(h->usertree);
    free(h->rates);
    free(h->newick);
    free(h->hypseq);
    free(h->prev_newick);
    free(h);
}

ND_EXPORT void BeginAddEntry(void *inst)
{
    ((gene_tree *)inst)->batching = 1;
}

ND_EXPORT void EndAddEnry(void *inst)
{
    ((gene_tree *)inst)->batching = 0;
}

/*
 * Adds a row. Between BeginAddEntry and EndAddEnry the row is only stored (a row of another
 * length is kept, so that MakeTree fails, and 0 is returned). Otherwise the tree is rebuilt over
 * all rows and returned; the previous tree is kept for RemoveLast.
 */
ND_EXPORT int AddEntry(void *inst, const char *name, const char *seq, char **tree, double *like)
{
    gene_tree *h = inst;
    int fits = h->aln.n == 0 || (int)strlen(seq) == h->aln.nsites;
    *tree = NULL;
    *like = 0;
    if (h->batching)
    {
        nd_aln_add(&h->aln, name, seq);
        return fits;
    }
    if (!fits)
    {
        return 0;
    }
    nd_aln_add(&h->aln, name, seq);
    free(h->prev_newick);
    h->prev_newick = nd_strdup(h->newick);
    h->prev_like = h->like;
    if (h->aln.n >= 2 && build(h, "") != ND_OK)
    {
        h->aln.n--;
        free(h->aln.names[h->aln.n]);
        free(h->aln.seqs[h->aln.n]);
        return 0;
    }
    *tree = h->newick;
    *like = h->like;
    return 1;
}

ND_EXPORT int MakeTree(void *inst, char **tree, double *like)
{
    gene_tree *h = inst;
    *tree = NULL;
    *like = 0;
    if (build(h, "") != ND_OK)
    {
        return 0;
    }
    *tree = h->newick;
    *like = h->like;
    return 1;
}

/* Searches again with global rearrangements and keeps the result if it is better. */
ND_EXPORT void Refine(void *inst, char **tree, double *like)
{
    gene_tree *h = inst;
    char *old = nd_strdup(h->newick), *oldhyp = nd_strdup(h->hypseq);
    double oldlike = h->like;
    char *user = h->usertree;
    h->usertree = NULL;
    if (build(h, "G") == ND_OK && old && h->like < oldlike)
    {
        free(h->newick);
        free(h->hypseq);
        h->newick = old;
        h->hypseq = oldhyp;
        h->like = oldlike;
        old = oldhyp = NULL;
    }
    h->usertree = user;
    free(old);
    free(oldhyp);
    *tree = h->newick;
    *like = h->like;
}

ND_EXPORT int RemoveLast(void *inst)
{
    gene_tree *h = inst;
    if (h->aln.n == 0)
    {
        return 0;
    }
    h->aln.n--;
    free(h->aln.names[h->aln.n]);
    free(h->aln.seqs[h->aln.n]);
    free(h->newick);
    h->newick = h->prev_newick;
    h->like = h->prev_like;
    h->prev_newick = NULL;
    h->prev_like = 0;
    return 1;
}

ND_EXPORT int setWeight(void *inst, const char *weight)
{
    gene_tree *h = inst;
    free(h->weights);
    h->weights = nd_strdup(weight);
    return 1;
}

ND_EXPORT int setCategory(void *inst, const char *category)
{
    gene_tree *h = inst;
    free(h->cats);
    h->cats = nd_strdup(category);
    return 1;
}

ND_EXPORT int setSiteRates(void *inst, const double *rates, int len)
{
    gene_tree *h = inst;
    free(h->rates);
    h->rates = NULL;
    h->nrates = len > 0 ? len : 0;
    if (h->nrates)
    {
        h->rates = malloc(len * sizeof(double));
        memcpy(h->rates, rates, len * sizeof(double));
    }
    return 1;
}

/* The tree MakeTree evaluates instead of searching; a tree lacking a row gives a full search. */
ND_EXPORT int setUserTree(void *inst, const char *usertree)
{
    gene_tree *h = inst;
    free(h->usertree);
    h->usertree = nd_strdup(usertree);
    return 1;
}

/* Whether the options ask for ancestral sequences (dnaml's option 5). */
ND_EXPORT int get_hypstate(void *inst)
{
    gene_tree *h = inst;
    char *copy = nd_strdup(h->opts ? h->opts : ""), *save = NULL;
    int on = 0;
    for (char *t = strtok_r(copy, "; ", &save); t; t = strtok_r(NULL, "; ", &save))
    {
        on |= !strcmp(t, "5");
    }
    free(copy);
    return on;
}

ND_EXPORT int get_hypseq(void *inst, char **hypseq)
{
    gene_tree *h = inst;
    *hypseq = h->hypseq;
    return h->hypseq != NULL;
}

ND_EXPORT int get_seq(void *inst, char **seq, int index)
{
    gene_tree *h = inst;
    *seq = NULL;
    if (index < 0 || index >= h->aln.n)
    {
        return 0;
    }
    *seq = strdup(h->aln.seqs[index]);
    return 1;
}

ND_EXPORT int free_seq(char *seq)
{
    free(seq);
    return 1;
}

ND_EXPORT int get_numseq(void *inst)
{
    return ((gene_tree *)inst)->aln.n;
}

ND_EXPORT int get_numsites(void *inst)
{
    return ((gene_tree *)inst)->aln.nsites;
}

/* Inserts len gap columns before column start in every row; returns the new row length. */
ND_EXPORT int insert_gaps(void *inst, int start, int len)
{
    gene_tree *h = inst;
    if (start < 0 || start > h->aln.nsites || len < 0)
    {
        return h->aln.nsites;
    }
    for (int i = 0; i < h->aln.n; i++)
    {
        char *s = malloc(h->aln.nsites + len + 1);
        memcpy(s, h->aln.seqs[i], start);
        memset(s + start, '-', len);
        strcpy(s + start + len, h->aln.seqs[i] + start);
        free(h->aln.seqs[i]);
        h->aln.seqs[i] = s;
    }
    h->aln.nsites += len;
    return h->aln.nsites;
}

/* Removes the columns that are gaps in every row; returns the new row length. */
ND_EXPORT int degap(void *inst)
{
    gene_tree *h = inst;
    int k = 0;
    for (int c = 0; c < h->aln.nsites; c++)
    {
        int gap = 1;
        for (int i = 0; i < h->aln.n && gap; i++)
        {
            gap = h->aln.seqs[i][c] == '-';
        }
        for (int i = 0; i < h->aln.n && !gap; i++)
        {
            h->aln.seqs[i][k] = h->aln.seqs[i][c];
        }
        k += !gap;
    }
    for (int i = 0; i < h->aln.n; i++)
    {
        h->aln.seqs[i][k] = 0;
    }
    h->aln.nsites = k;
    return k;
}

/* run_dnaml that also keeps the rows, tree, likelihood and ancestors in the handle, if one is given. */
ND_EXPORT int run_dnaml2(void *inst, const char *options, const char *weights,
                         const char *categories, const char *input, char *buf, int len)
{
    gene_tree *h = inst;
    nd_aln a = {0};
    nd_result r;
    int rc;
    if (!input || !buf || nd_aln_parse(input, &a))
    {
        nd_aln_free(&a);
        return ND_BAD_INPUT;
    }
    rc = nd_run(options, weights, categories, NULL, 0, &a, buf, &r);
    if (rc == ND_OK && h)
    {
        nd_aln_free(&h->aln);
        h->aln = a;
        memset(&a, 0, sizeof a);
        free(h->newick);
        free(h->hypseq);
        h->newick = nd_strdup(r.newick);
        h->like = r.like;
        h->hypseq = nd_strdup(r.hypseq);
    }
    if (rc == ND_OK)
    {
        rc = put(buf, len, r.newick);
    }
    nd_result_free(&r);
    nd_aln_free(&a);
    return rc;
}

/*
 * Runs dnaml on PHYLIP (or FASTA) text. With U in the options the buffer holds the seed tree.
 * 0: the tree is in the buffer; 1 bad input; 2 dnaml failed; 3 the buffer is too small.
 */
ND_EXPORT int run_dnaml(const char *options, const char *weights, const char *categories,
                        const char *input, char *buf, int len)
{
    return run_dnaml2(NULL, options, weights, categories, input, buf, len);
}
