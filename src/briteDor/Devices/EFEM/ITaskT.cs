using Aitex.Sorter.Common;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Equipment;
using System.Linq;
using System.Security.Cryptography;

namespace briteDor.Devices.EFEM
{
    /// <summary>
    /// Like ITask, but Execute also takes the command text, and the command type, name and data are
    /// exposed alongside the acknowledgement state.
    /// </summary>
    public interface ITaskT
    {
        /// <summary>
        /// no response command
        /// </summary>
        bool Execute(out string result, string cmd, params string[] args);
        /// <summary>
        /// in monitor stage, update commandName data variable automatically, process result if done
        /// </summary>
        bool? Monitor(out string result, params string[] args);

        /// <summary>
        /// whether the task has information message comes from sorter, example: task progress
        /// </summary>
        bool HasInfoMessage { get; }
        bool IsAcked { get; }
        bool IsWaitAck { get; }
        bool Ack(EfemCommandType type, EfemCommand cmd, params string[] args);

        EfemCommandType CommandType { get; }
        EfemCommand CommandName { get; }
        string CommandData { get; set; }
    }
}
