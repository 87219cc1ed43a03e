using System.Collections.Generic;
using System.Linq;

namespace PelneNix.Services;

/// <summary>Resultado da pré-visualização de um ficheiro de importação.</summary>
public sealed record ImportPreview(
    List<ImportRow> Rows,
    List<string> FileProblems)
{
    public int ValidCount => Rows.Count(r => r.IsValid);

    /// <summary>True se pode prosseguir (sem erros de ficheiro, pelo menos 1 linha e todas válidas).</summary>
    public bool CanImport => FileProblems.Count == 0 && Rows.Count > 0
                             && Rows.All(r => r.IsValid);
}
