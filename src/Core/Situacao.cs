/*
 * Three comparison outcomes: Igual, Faltando and Diferente.
 */
namespace WarfaceLauncher.Core;

public enum Situacao { Igual, Faltando, Diferente }
