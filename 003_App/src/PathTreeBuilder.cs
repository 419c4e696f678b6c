/*
 * Builds a tree of named nodes from slash-separated target paths, resolving each path step against
 * the named children of the source matched by the previous step. All paths hang off one shared
 * root, so repeated calls to AddItemAtPath merge paths that share a prefix and report each
 * accepted target to the registry. ValidateTree walks the finished tree again from a given source,
 * repeating the same per-name lookup. GetMachingWriterFromName does the checks for both and throws
 * on the first rejected step.
 */
using System;
using System.Linq;
using System.Collections.Generic;

   /// <summary>
   /// builds a target tree from target paths
   /// </summary>
    internal sealed class PathTreeBuilder
   {
      /// <summary>
      /// root target node
      /// </summary>
      private readonly MemberReference rootTarget;
      /// <summary>
      /// registry notified of new targets
      /// </summary>
      private readonly ResourceRegistry context;
      /// <summary>
      /// PathTreeBuilder constructor
      /// </summary>
      /// <param name="context"></param>
      internal PathTreeBuilder(ResourceRegistry context)
      {
         // The root is created once and never replaced, so every added path and every validation
         // starts from this nameless node.
         rootTarget = new MemberReference();
         this.context = context;
      }
      /// <summary>
      /// root target node
      /// </summary>
      /// <returns></returns>
      internal MemberReference GetRoot()
      {
         return rootTarget;
      }
      /// <summary>
      /// add recursively a new node inside the node tree
      /// </summary>
      /// <param name="target"></param>
      internal void AddItemAtPath(PropertyBinding target)
      {
         MemberReference parent;
         MemberReference toBeParent;
         List<MemberReference> resolvedTargets = new List<MemberReference>();
         parent = GetRoot();
         toBeParent = null;
         // lWriter is the source matched by the previous step; it starts at the target's source
         // and is replaced after each step.
         ISourceNode lWriter = target.GetSourceType();
         // For example, "A/B" gives ["A","B"]; a leading, trailing or doubled slash gives an empty
         // element, and the loop throws on it.
         string[] path = target.GetDescriptor().GetPath().Split('/');
         for (var i = 0; i < path.Length; i++)
         {
            if (path[i].Length == 0)
            {
               throw new ParseException(ErrorMessages.UraniumExceptionInvalidVssImageBasicTarget(NameFormatter.GetWriterName(target.GetSourceType()), target.GetDescriptor().GetPath()));
            }
            /// Check if current target name lead to a valid writer
            /// otherwise throw an exception
            IScopedHost lDB = GetMachingWriterFromName(lWriter, path[i]);
            ISourceNode lNewWriter = lDB == null ? null : lDB.GetSource();
            // Only the last element may have no matching source: for "A/B", an unmatched "A"
            // throws, while an unmatched "B" leaves lWriter null so the leaf check below is
            // skipped.
            if ((lNewWriter == null) && (i < (path.Length - 1)))
            {
               throw new ParseException(ErrorMessages.UraniumExceptionInvalidVssWriterTarget(path[i], NameFormatter.GetWriterName(lWriter)));
            }
            lWriter = lNewWriter;

            // A child is added only when no sibling has its name, which keeps names unique among
            // siblings as SingleOrDefault needs.
            toBeParent = parent.GetChildren().SingleOrDefault(child => child.GetName() == path[i]);
            if (toBeParent != null)
            {
               parent = toBeParent;
            }
            else
            {
               MemberReference NextTarget = new MemberReference(path[i]);
               parent.GetChildren().Add(NextTarget);
               parent = NextTarget;
            }
            // One node per step, root excluded, so this list ends with as many nodes as the path
            // has elements.
            resolvedTargets.Add(parent);

         }

         // A matched final source must be a leaf; parent is now the path's last node.
         if (lWriter != null && !clsWriterHierarchy.IsLeaf(lWriter))
         {
            throw new ParseException(ErrorMessages.UraniumExceptionInvalidVssComponentTarget(parent.GetName()));
         }

         // toBeParent reflects only the last step: non-null means the final node already existed
         // from an earlier path, so a target of the same type there is a duplicate.
         if (toBeParent != null)
         {
            if (toBeParent.GetTarget().IsSameTypeAs(target))
            {
               throw new ParseException(ErrorMessages.UraniumExceptionConflictingVssBackupTree(NameFormatter.GetWriterName(target.GetSourceType()), target.GetDescriptor().GetPath()));
            }
            context.AddNewComponentCallback(toBeParent.GetTarget());
         }

         target.SetMembers(resolvedTargets.ToArray());
         // Update target
         parent.AddTarget(target);
         // Update selected targets
         context.AddTargetToBackupCallback(target);
      }

      /// <summary>
      /// validate the current target node tree against a source
      /// </summary>
      /// <param name="source"></param>
      internal void ValidateTree(IdentifierToken source)
      {
         PathTreeBuilder.ValidateTree(GetRoot(), source);
      }
      /// <summary>
      /// validate a target tree against a source
      /// </summary>
      /// <param name="target"></param>
      /// <param name="writer"></param>
      private static void ValidateTree(MemberReference target, ISourceNode writer)
      {
         // A child with no matching source recurses with a null writer, and the lookup then
         // returns null without throwing, so that subtree passes unchecked.
         foreach (MemberReference childTarget in target.GetChildren())
         {
            IScopedHost lDB = PathTreeBuilder.GetMachingWriterFromName(writer, childTarget.GetName());
            ISourceNode lNewWriter = lDB == null ? null : lDB.GetSource();
            PathTreeBuilder.ValidateTree(childTarget, lNewWriter);
         }
      }

      /// <summary>
      /// gets child writers
      /// </summary>
      /// <param name="writer"></param>
      /// <param name="targetName"></param>
      /// <returns></returns>
      private static IScopedHost GetMachingWriterFromName(ISourceNode writer, string targetName)
      {
         // A source that is not an INodeLookup has no named children to match.
         INodeLookup lComponent = writer as INodeLookup;
         ContextHandle lDB = lComponent == null ? null : lComponent.GetDependenceFromName(targetName);

         if (lDB != null)
         {
            IScopedHost lNewWriter = lDB.GetHost();

            // Excluded, forbidden and sensitive are checked in that order; the first match throws.
            if (clsWriterHierarchy.IsExcluded(lNewWriter))
            {
               throw new ParseException(ErrorMessages.UraniumExceptionExcludedVssWriterTarget(targetName, NameFormatter.GetWriterName(writer)));
            }

            if (clsWriterRules.IsForbidden(lNewWriter))
            {
               throw new ParseException(ErrorMessages.UraniumExceptionSensitiveTargetVssWriterName(targetName, NameFormatter.GetWriterName(writer)));
            }

            if (clsWriterRules.IsSensitive(lNewWriter))
            {
               throw new ParseException(ErrorMessages.UraniumExceptionSensitiveTargetVssWriter(targetName, NameFormatter.GetWriterName(writer)));
            }
            return lDB.GetHost();
         }

         // No child matched: the name is accepted only when there is no source or the source is
         // volume-targetable, and null is returned as the step's source.
         if (writer != null && !NameFormatter.IsVolumeTargetable(writer))
         {
            throw new ParseException(ErrorMessages.UraniumExceptionUntargetableVssWriter(targetName, NameFormatter.GetWriterName(writer)));
         }

         return null;
      }
   }
