/*
 * Describes a registered virtual machine by an optional name and a VM file path. EffectiveName
 * falls back from Name to the file's base name and then to the fixed text "VM". Equals and
 * GetHashCode both use Name and VMFile, so they agree as long as neither changes while an instance
 * is a key.
 */
using System.Collections.Generic;

namespace VirtualMachineController
{
    public class RegisteredVM
    {
        public string Name { get; set; }
        public string VMFile { get; set; }

        public string EffectiveName
        {
            get
            {
                if (Name != null)
                    return Name;
                if (VMFile != null)
                    try
                    {
                        // GetFileNameWithoutExtension may throw on a bad path; the empty catch
                        // then falls through to the default.
                        return System.IO.Path.GetFileNameWithoutExtension(VMFile);
                    }
                    catch { }

                return "VM";
            }
        }

        public override bool Equals(object obj)
        {
            RegisteredVM rvm = obj as RegisteredVM;
            return rvm != null && Name == rvm.Name && VMFile == rvm.VMFile;
        }


        public override int GetHashCode()
        {
            var hashCode = -1656660048;
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Name);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(VMFile);
            return hashCode;
        }

        public override string ToString()
        {
            return VMFile;
        }
    }
}
