/*
 * Declares enums and one attribute for the CyraZo.Annotations namespace. Nothing here has logic:
 * the code only fixes member values, and the three enums marked Flags can be combined bit by bit.
 */
using System;

namespace CyraZo.Annotations {
    public enum AssertionConditionType {
        IS_TRUE = 0,
        IS_FALSE = 1,
        IS_NULL = 2,
        IS_NOT_NULL = 3
    }

    [Flags]
    public enum CollectionAccessType {
        None = 0x0,
        Read = 0x1,
        ModifyExistingContent = 0x2,
        /// <summary>
        /// Holds bits 0x2 and 0x4, so its value is 6. A test for ModifyExistingContent therefore
        /// also matches UpdatedContent.
        /// </summary>
        UpdatedContent = ModifyExistingContent | 0x4,
    }

    [Flags]
    public enum ImplicitUseKindFlags {
        /// <summary>
        /// Declared before the members it combines, which C# allows. Its value is 1 | 2 | 4 = 7.
        /// </summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
        Access = 1,
        Assign = 2,
        InstantiatedWithFixedConstructorSignature = 4,
        InstantiatedNoFixedConstructorSignature = 8,
    }

    [Flags]
    public enum ImplicitUseTargetFlags {
        Default = Itself,
        Itself = 1,
        Members = 2,
        WithInheritors = 4,
        /// <summary>
        /// Itself | Members gives 3.
        /// </summary>
        WithMembers = Itself | Members,
    }

    /// <summary>
    /// Marks a method that raises PropertyChanged for the property named by its argument.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute {
    }
}
