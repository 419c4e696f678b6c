using System;
using System.Collections.Generic;


/// <summary>
/// Named node created with a sequence of errors that adds no state of its own; it always reports
/// cfb.Complex as its complexity and fv.Type as its type kind.
/// </summary>
internal class ComplexTypeNode : cio, bwv, INodeLookup, acf, ISourceNode, cif, Section, IResolvable, IAnnotated2, IAnnotated
{
    
    public ComplexTypeNode(string name, System.Collections.Generic.IEnumerable<EdmError> errors) : 
            base(name, errors)
    {
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override cfb GetComplexity()
    {
        return cfb.Complex;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public fv GetTypeKind()
    {
        return fv.Type;
    }
}
