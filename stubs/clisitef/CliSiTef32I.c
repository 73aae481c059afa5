/*
 * STAND-IN for CliSiTef32I.dll, the payment client library, which can't be had here. Built by
 * build.sh as an ELF shared library under that exact file name and placed in DiretorioCliSiTef;
 * .NET loads it through LD_LIBRARY_PATH. It exports the five functions CliSiTefFinalizacaoService
 * calls and works on the pending list of the PDVSiTef stand-in: pendentes.txt, one
 * "AAAAMMDD;cupom" line per transaction, in the folder this library lies in.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>

#define MAX_LINHAS 256

static char linhas[MAX_LINHAS][256];
static int total_linhas;
static int proxima_linha;

static int vazio(const char *texto)
{
    return texto == NULL || strspn(texto, " \t") == strlen(texto);
}

/* Reads pendentes.txt, from this library's own folder, into linhas. */
static void ler_lista(char *caminho, size_t tamanho)
{
    Dl_info info;
    dladdr((void *)ler_lista, &info);
    snprintf(caminho, tamanho, "%s", info.dli_fname);
    char *barra = strrchr(caminho, '/');
    snprintf(barra ? barra + 1 : caminho, tamanho - (barra ? (size_t)(barra + 1 - caminho) : 0), "pendentes.txt");

    total_linhas = 0;
    FILE *arquivo = fopen(caminho, "r");
    if (arquivo == NULL)
        return;
    while (total_linhas < MAX_LINHAS && fgets(linhas[total_linhas], sizeof linhas[0], arquivo))
    {
        linhas[total_linhas][strcspn(linhas[total_linhas], "\r\n")] = '\0';
        if (linhas[total_linhas][0] != '\0')
            total_linhas++;
    }
    fclose(arquivo);
}

/* Counts the lines for that date and coupon; with remover set, rewrites the list without them. */
static int percorrer(const char *data, const char *cupom, int remover)
{
    char caminho[4096], chave[512];
    ler_lista(caminho, sizeof caminho);
    snprintf(chave, sizeof chave, "%s;%s", data, cupom);

    int achadas = 0;
    FILE *saida = remover ? fopen(caminho, "w") : NULL;
    for (int i = 0; i < total_linhas; i++)
    {
        if (strcmp(linhas[i], chave) == 0)
            achadas++;
        else if (saida != NULL)
            fprintf(saida, "%s\n", linhas[i]);
    }
    if (saida != NULL)
        fclose(saida);
    return achadas;
}

int ConfiguraIntSiTefInterativoEx(const char *ip, const char *loja, const char *terminal,
                                  short reservado, const char *parametros)
{
    (void)reservado;
    (void)parametros;
    return vazio(ip) || vazio(loja) || vazio(terminal) ? 1 : 0;
}

int ObtemQuantidadeTransacoesPendentes(const char *data, const char *cupom)
{
    return percorrer(data, cupom, 0);
}

void FinalizaFuncaoSiTefInterativo(int confirma, const char *cupom, const char *data,
                                   const char *hora, const char *parametros)
{
    (void)confirma;
    (void)hora;
    (void)parametros;
    percorrer(data, cupom, 1);
}

/* Only function 130, the pending-transaction query, is served: the list is loaded for Continua. */
int IniciaFuncaoSiTefInterativo(int funcao, const char *valor, const char *cupom, const char *data,
                                const char *hora, const char *operador, const char *parametros)
{
    (void)funcao; (void)valor; (void)cupom; (void)data; (void)hora; (void)operador; (void)parametros;
    char caminho[4096];
    ler_lista(caminho, sizeof caminho);
    proxima_linha = 0;
    return 10000;
}

/* Hands out one field per pending transaction, then returns 0 with an empty field. */
int ContinuaFuncaoSiTefInterativo(int *comando, int *tipo_campo, short *tam_minimo, short *tam_maximo,
                                  char *buffer, int tam_buffer, int continua)
{
    (void)continua;
    *tam_minimo = 0;
    *tam_maximo = 0;
    if (proxima_linha >= total_linhas)
    {
        *comando = 0;
        *tipo_campo = 0;
        buffer[0] = '\0';
        return 0;
    }

    char data[16] = "", cupom[240] = "";
    sscanf(linhas[proxima_linha++], "%15[^;];%239s", data, cupom);
    *comando = 1;
    *tipo_campo = 0;
    snprintf(buffer, (size_t)tam_buffer, "Pendente data=%s cupom=%s", data, cupom);
    return 10000;
}
