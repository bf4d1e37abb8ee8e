/*
 * Declares an internal class, ErrorCheckList, that has no members.
 */
using System.Threading.Tasks;

namespace briteDor.Devices.EFEM.Task
{
    class ErrorCheckList
    {
    }
}
