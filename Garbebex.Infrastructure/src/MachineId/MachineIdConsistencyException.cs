namespace Garbebex.Infrastructure.MachineId;

/// <summary>
/// El archivo y la BD declaran machine_id distintos. Arrancar en ese estado abriría
/// escenarios de regeneración silenciosa o sincronización inconsistente contra SOL.
/// La resolución es manual: el operador decide cuál es el id canónico del cliente.
/// </summary>
public sealed class MachineIdConsistencyException : Exception
{
    public string FileMachineId { get; }
    public string DbMachineId { get; }

    /// <summary>
    /// Both ids go into the message, so the operator can compare them without querying the file or
    /// the database.
    /// </summary>
    public MachineIdConsistencyException(string fileMachineId, string dbMachineId)
        : base($"Inconsistencia detectada: machine_id en archivo='{fileMachineId}', en BD='{dbMachineId}'. " +
               "El servidor no arranca hasta que se resuelva manualmente.")
    {
        FileMachineId = fileMachineId;
        DbMachineId = dbMachineId;
    }
}
