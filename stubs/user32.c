/* Stand-in (stub) da user32.dll do Windows: o Mono não tem user32, e cada DllImport dela em
   Nativo.cs lançaria EntryPointNotFoundException. A compilação gera libuser32.so ao lado do exe
   (fora do Windows), com as cinco funções que Nativo.cs declara e uma resposta simples:
   nenhum menu de sistema, e sucesso no resto. */
#include <stdint.h>

int SetForegroundWindow(void *janela) { return 1; }
int ShowWindow(void *janela, int comando) { return 1; }
int AllowSetForegroundWindow(int processo) { return 1; }
void *GetSystemMenu(void *janela, int reverter) { return 0; }
int AppendMenu(void *menu, int opcoes, intptr_t id, const uint16_t *texto) { return 1; }
