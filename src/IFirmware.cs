/*
 * Describes reading and writing UEFI variables addressed by name and GUID. Variable carries the
 * name, GUID and raw bytes that a read returns and a write takes.
 */
using System;

namespace InstallHypervisor
{
    public interface IFirmware
    {
        public sealed class Variable
        {
            public string          Name;
            public byte[]          Value;
            public Guid            Guid;

            public Variable(string name, Guid guid, byte[] uefiValue)
            {
                Name = name;
                Guid  = guid;
                Value = uefiValue;
            }
        }

        Variable GetFirmwareVariable(string name, Guid guid);

        bool TrySetFirmwareVariable(Variable firmwareVariable);
    }
}
