/*
 * Trims and rewrites a DacFx deployment plan. OnExecute walks the step list once from its head and
 * removes, keeps or replaces each step by two tests: where it sits relative to the pre-deployment,
 * preservation and post-deployment marker steps, and what the RENRAVIA_TIPO extended property of
 * the objects involved holds. IsConfigurable, IsPersonalizable and IsEncrypted read that property.
 * The two GetNewStep...WhenParametersChanged methods rebuild a function or procedure from the
 * source header and the target body when parameters differ, and GetNewStepFromIfExistsStep turns
 * an IF EXISTS check on a table into a step that copies rows into a new timestamped table. A
 * replacement is always added after the step it replaces before that step is removed, and
 * OnExecute does nothing unless the static SchemaDifferences has been set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.Dac.Compare;
using Microsoft.SqlServer.Dac.Deployment;
using Microsoft.SqlServer.Dac.Model;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace JaltaBex
{
    /// <summary>
    /// This class implements a Deployment Plan Contributor DLL.
    /// </summary>
    [ExportDeploymentPlanModifier("JaltaBex.HotfixScriptContributor", "1.0.0.0")]
    public class HotfixScriptContributor : DeploymentPlanModifier
    {
        /// <summary>
        /// Base names (without schema) of tables that already got a copy step in the current
        /// OnExecute run. GetNewStepFromIfExistsStep returns null for a name already listed, so a
        /// second IF EXISTS step on the same table is removed with nothing in its place.
        /// </summary>
        private List<string> possibleLossTables = new List<string>();
        /// <summary>
        /// Used only by GetNewStepFromIfExistsStep, which renders the parsed IF script through it.
        /// </summary>
        private Sql130ScriptGenerator generator = new Sql130ScriptGenerator();
        public HotfixScriptContributor() : base() { }

        /// <summary>
        /// Static, so it is shared by every instance. GetNewStepFromIfExistsStep searches it by the
        /// last part of object names to find a table's source object, whether the table is being
        /// deleted, and which of its columns change.
        /// </summary>
        public static IEnumerable<SchemaDifference> SchemaDifferences { get; set; }

        /// <summary>
        /// Applies customizations to the deployment plan.
        /// </summary>
        /// <param name="context">The contributor context.</param>
        protected override void OnExecute(DeploymentPlanContributorContext context)
        {
            DeploymentStep nextStep = context.PlanHandle.Head;
            // With no comparison data the plan is left exactly as DacFx built it.
            if (SchemaDifferences == null)
                return;

            // The same instance can run again on another plan, so the per-table list starts empty
            // each time.
            possibleLossTables.Clear();
            // The three markers record which section of the plan the walk has reached. They stay
            // null until their step is met, and the branches below test them to decide what to
            // keep.
            SqlBeginPreservationStep sqlBeginPreservationStep = null;

            BeginPreDeploymentScriptStep beginPreDeploymentScriptStep = null;
            BeginPostDeploymentScriptStep beginPostDeploymentScriptStep = null;


            // Loop through all steps in the plan
            while (nextStep != null)
            {
                DeploymentStep currentNode = nextStep;
                // Next is read before any Remove or AddAfter touches the current node, so the walk
                // follows the original chain. A step inserted after the current node is therefore
                // never visited by this loop.
                nextStep = currentNode.Next;
                string script = string.Join(string.Empty, currentNode.GenerateTSQL().ToArray());
                // Once the post-deployment marker has been seen, every later step is removed. The
                // marker itself survives because it is recorded in the same iteration, after this
                // check.
                if (beginPostDeploymentScriptStep != null)
                {
                    Remove(context.PlanHandle, currentNode);
                }
                else if (currentNode is SqlBeginPreservationStep)
                {
                    sqlBeginPreservationStep = (SqlBeginPreservationStep)currentNode;
                }
                else if (currentNode is BeginPreDeploymentScriptStep) { beginPreDeploymentScriptStep = (BeginPreDeploymentScriptStep)currentNode; }
                else if (currentNode is BeginPostDeploymentScriptStep) { beginPostDeploymentScriptStep = (BeginPostDeploymentScriptStep)currentNode; }
                else if (currentNode is DeploymentScriptStep)
                {
                    // Plain script steps ahead of the pre-deployment marker are removed. Between
                    // that marker and the preservation marker, a step is touched only when it
                    // yields a single script. Steps after the preservation marker are kept as they
                    // are.
                    if (beginPreDeploymentScriptStep == null) { Remove(context.PlanHandle, currentNode); }
                    else if (sqlBeginPreservationStep == null)
                    {
                        IList<string> scripts = (currentNode as DeploymentScriptStep).GenerateTSQL();
                        if (scripts.Count == 1)
                        {
                            // The script is reparsed so its shape can be checked. Anything other
                            // than one batch holding exactly one IF statement is left in the plan.
                            TSqlFragment fragment = GetFragment(scripts[0]);
                            if (fragment is TSqlScript)
                            {
                                TSqlScript deploymentScript = (TSqlScript)fragment;
                                if (deploymentScript.Batches.Count == 1 && deploymentScript.Batches[0].Statements.Count == 1 && deploymentScript.Batches[0].Statements[0] is IfStatement)
                                {
                                    // The IF step is always removed, but it is replaced only when
                                    // a copy step comes back. A null result leaves nothing in its
                                    // place: the table was already handled, is configurable, or
                                    // has no qualifying changed columns or key.
                                    DeploymentScriptStep newStep = GetNewStepFromIfExistsStep(deploymentScript);
                                    if (newStep != null)
                                    {
                                        AddAfter(context.PlanHandle, currentNode, newStep);
                                    }
                                    Remove(context.PlanHandle, currentNode);
                                }
                            }
                        }
                    }
                }
                else if (currentNode is DeploymentScriptDomStep)
                {
                    DeploymentScriptDomStep domStep = (DeploymentScriptDomStep)currentNode;
                    // Create, alter and drop steps are filtered by object kind and marker
                    // property, then always skip the statement check below through the continue at
                    // the end of this block. Other DOM steps fall through to that check.
                    if (domStep is CreateElementStep || domStep is AlterElementStep || domStep is DropElementStep)
                    {
                        if (domStep is DropElementStep)
                        {
                            DropElementStep drop = (DropElementStep)domStep;
                            // The drop is removed when the table is configurable, that is when its
                            // marker is CONF or ARTC, so the target keeps its default.
                            if (drop.TargetElement != null && drop.TargetElement.ObjectType.Name == "DefaultConstraint")
                            {
                                // Elimina la constraint si la tabla está en el proyecto de config.
                                TSqlObject table = drop.TargetElement.GetReferenced(DacQueryScopes.All).Where(o => o.ObjectType.Name == "Table").FirstOrDefault();
                                // The table name comes from the target element, but the same-named
                                // table is looked up in the source model, because the marker is
                                // read from the source definition.
                                TSqlObject configTable = context.Source.GetObjects(Table.TypeClass, table.Name, DacQueryScopes.All).FirstOrDefault();
                                if (configTable != null && IsConfigurable(configTable))
                                {
                                    Remove(context.PlanHandle, currentNode);
                                    // continue skips the rest of the block, so a removed step is
                                    // never also examined as an alter or create.
                                    continue;
                                }
                            }
                        }
                        if (domStep is AlterElementStep)
                        {
                            AlterElementStep alter = (AlterElementStep)domStep;
                            // For alters the source definition decides, and objects marked CONF,
                            // ARTC or COD are not altered at all.
                            if (alter.SourceElement != null)
                            {
                                if (IsConfigurable(alter.SourceElement))
                                {
                                    Remove(context.PlanHandle, currentNode);
                                    continue;
                                }

                                if (IsEncrypted(alter.SourceElement))
                                {
                                    Remove(context.PlanHandle, currentNode);
                                    continue;
                                }

                                // A PERS object is never altered as DacFx scripted it. A function
                                // or procedure whose parameters differ gets a rebuilt ALTER that
                                // keeps the target body. When the parameters match, or the object
                                // is of another kind, the alter is simply removed.
                                if (IsPersonalizable(alter.SourceElement))
                                {
                                    switch (alter.SourceElement.ObjectType.Name)
                                    {
                                        case "TableValuedFunction":

                                        case "ScalarFunction":

                                            // Both function kinds share one rebuild, which splits
                                            // the scripts at the first AS token.
                                            DeploymentScriptStep newStep = GetNewStepFromCreateFunctionStepWhenParametersChanged(alter.SourceElement, alter.TargetElement, "ALTER");
                                            if (newStep != null)
                                            {
                                                AddAfter(context.PlanHandle, currentNode, newStep);
                                            }
                                            break;
                                        case "Procedure":
                                            // Procedures are split at the first BEGIN token
                                            // instead.
                                            DeploymentScriptStep step = GetNewStepFromCreateProcedureStepWhenParametersChanged(alter.SourceElement, alter.TargetElement, "ALTER");
                                            if (step != null)
                                            {
                                                AddAfter(context.PlanHandle, currentNode, step);
                                            }
                                            break;
                                    }

                                    Remove(context.PlanHandle, currentNode);
                                    continue;
                                }
                            }

                        }

                        if (domStep is CreateElementStep)
                        {
                            CreateElementStep create = (CreateElementStep)domStep;
                            if (create.SourceElement != null)
                            {
                                // Elimina la constraint o el extended property si la tabla está en el proyecto de config.
                                if (create.SourceElement.ObjectType.Name == "DefaultConstraint" || create.SourceElement.ObjectType.Name == "ExtendedProperty")
                                {
                                    // The owning table is the first Table among the objects the
                                    // new element references. When there is none, the step is kept
                                    // and goes on to the PERS check below.
                                    TSqlObject table = create.SourceElement.GetReferenced(DacQueryScopes.All).Where(o => o.ObjectType.Name == "Table").FirstOrDefault();
                                    if (table != null)
                                    {
                                        if (IsConfigurable(table))
                                        {
                                            Remove(context.PlanHandle, currentNode);
                                            continue;
                                        }
                                    }
                                }
                            }
                            // A created PERS routine that already exists in the target with
                            // different parameters is replaced by a rebuilt CREATE made of the
                            // source header and the target body. If the routine is missing from
                            // the target, or its parameters match, the original create step stays.
                            if (create.SourceElement != null && IsPersonalizable(create.SourceElement))
                            {
                                TSqlObject targetElement = null;
                                DeploymentScriptStep newStep = null;
                                switch (create.SourceElement.ObjectType.Name)
                                {
                                    case "TableValuedFunction":
                                        // The target is searched by the source's full name within
                                        // one type class, so a same-named object of another kind
                                        // is not matched.
                                        targetElement = context.Target.GetObjects(TableValuedFunction.TypeClass, create.SourceElement.Name, DacQueryScopes.All).FirstOrDefault();
                                        if (targetElement != null)
                                        {
                                            newStep = GetNewStepFromCreateFunctionStepWhenParametersChanged(create.SourceElement, targetElement, "CREATE");
                                            if (newStep != null)
                                            {
                                                AddAfter(context.PlanHandle, currentNode, newStep);
                                                Remove(context.PlanHandle, currentNode);
                                                continue;
                                            }
                                        }
                                        break;

                                    case "ScalarFunction":
                                        targetElement = context.Target.GetObjects(ScalarFunction.TypeClass, create.SourceElement.Name, DacQueryScopes.All).FirstOrDefault();
                                        if (targetElement != null)
                                        {
                                            newStep = GetNewStepFromCreateFunctionStepWhenParametersChanged(create.SourceElement, targetElement, "CREATE");
                                            if (newStep != null)
                                            {
                                                AddAfter(context.PlanHandle, currentNode, newStep);
                                                Remove(context.PlanHandle, currentNode);
                                                continue;
                                            }
                                        }
                                        break;
                                    case "Procedure":
                                        targetElement = context.Target.GetObjects(Procedure.TypeClass, create.SourceElement.Name, DacQueryScopes.All).FirstOrDefault();
                                        if (targetElement != null)
                                        {
                                            newStep = GetNewStepFromCreateProcedureStepWhenParametersChanged(create.SourceElement, targetElement, "CREATE");
                                            if (newStep != null)
                                            {
                                                AddAfter(context.PlanHandle, currentNode, newStep);
                                                Remove(context.PlanHandle, currentNode);
                                                continue;
                                            }
                                        }
                                        break;
                                }
                            }
                        }
                        // Every create, alter or drop step that survived the checks above is kept
                        // unchanged.
                        continue;
                    }
                    // Statements from every batch of the step's DOM script, in batch order.
                    List<TSqlStatement> statements = GetListOfStatements(domStep);
                    // Before the pre-deployment marker, a DOM step is kept only when all its
                    // statements are SET options (PredicateSetStatement), and one other statement
                    // gets it removed. A step with no statements is kept, and after the marker
                    // these steps are not touched.
                    if (beginPreDeploymentScriptStep == null)
                    {
                        bool remove = false;
                        foreach (TSqlStatement statement in statements)
                        {
                            if (!(statement is PredicateSetStatement))
                            {
                                remove = true;
                            }
                        }
                        if (remove)
                        {
                            Remove(context.PlanHandle, currentNode);
                        }
                    }
                }
            }
        }

    

        /// <summary>
        /// Quoted identifiers start off, which is what the TSql130Parser constructor argument sets.
        /// Parse errors are collected but never read, so callers check the type and shape of the
        /// returned fragment themselves.
        /// </summary>
        private static TSqlFragment GetFragment(string script)
        {
            IList<ParseError> errors;
            return new TSql130Parser(false).Parse(new StringReader(script), out errors);
        }

        /// <summary>
        /// Doubles each closing bracket so the name can sit inside [ ]. For example, a]b becomes
        /// a]]b and is written as [a]]b]. A null name is returned as null.
        /// </summary>
        private static string EscapeIdentifier(string identifier)
        {
            return identifier == null ? identifier : identifier.Replace("]", "]]");
        }

        /// <summary>
        /// Returns an empty list when the step's script is not a TSqlScript. Any failure is
        /// rethrown wrapped, with the method name in the message.
        /// </summary>
        private List<TSqlStatement> GetListOfStatements(DeploymentScriptDomStep step)
        {
            try
            {
                List<TSqlStatement> statements = new List<TSqlStatement>();
                TSqlScript script = step.Script as TSqlScript;
                if (script != null)
                {
                    foreach (TSqlBatch batch in script.Batches)
                    {
                        statements.AddRange(batch.Statements);
                    }
                }
                return statements;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("HotfixScriptContributor.GetListOfStatements:" + ex.Message, ex);
            }
        }

        /// <summary>
        /// True when the object has a child extended property whose last name part is RENRAVIA_TIPO
        /// in any case, and its value is CONF or ARTC. A null object, a missing property or a null
        /// value give false.
        /// </summary>
        private bool IsConfigurable(TSqlObject table)
        {
            try
            {
                if (table != null)
                {
                    TSqlObject extendedProperty = table.GetChildren(DacQueryScopes.All)
                        .Where(o => o.ObjectType.Name.Equals("ExtendedProperty") && o.Name.Parts.Last().ToUpper().Equals("RENRAVIA_TIPO")).FirstOrDefault();
                    if (extendedProperty != null)
                    {
                        object propiedad = extendedProperty.GetProperty(ExtendedProperty.Value);
                        if (propiedad != null)
                        {
                            // The value's text is uppercased, then leading N and quote characters
                            // and trailing quotes are trimmed. For example, N'conf' becomes
                            // N'CONF', then CONF', then CONF.
                            string valorPropedad = propiedad.ToString().ToUpper().TrimStart('N', '\'').TrimEnd('\'');
                            if (valorPropedad == "CONF" || valorPropedad == "ARTC")
                                return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("HotfixScriptContributor.IsConfigurable:" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Same lookup and trimming as IsConfigurable, but true only for the value PERS.
        /// </summary>
        private bool IsPersonalizable(TSqlObject element)
        {
            try
            {
                if (element != null)
                {
                    TSqlObject extendedProperty = element.GetChildren(DacQueryScopes.All)
                        .Where(o => o.ObjectType.Name.Equals("ExtendedProperty") && o.Name.Parts.Last().ToUpper().Equals("RENRAVIA_TIPO")).FirstOrDefault();
                    if (extendedProperty != null)
                    {
                        object propiedad = extendedProperty.GetProperty(ExtendedProperty.Value);
                        if (propiedad != null)
                        {
                            string valorPropedad = propiedad.ToString().ToUpper().TrimStart('N', '\'').TrimEnd('\'');
                            if (valorPropedad == "PERS")
                                return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("HotfixScriptContributor.IsPersonalizable:" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Same lookup and trimming again, true only for COD. OnExecute uses it to remove alters of
        /// such objects.
        /// </summary>
        private bool IsEncrypted(TSqlObject element)
        {
            try
            {
                if (element != null)
                {
                    TSqlObject extendedProperty = element.GetChildren(DacQueryScopes.All)
                        .Where(o => o.ObjectType.Name.Equals("ExtendedProperty") && o.Name.Parts.Last().ToUpper().Equals("RENRAVIA_TIPO")).FirstOrDefault();
                    if (extendedProperty != null)
                    {
                        object propiedad = extendedProperty.GetProperty(ExtendedProperty.Value);
                        if (propiedad != null)
                        {
                            string valorPropedad = propiedad.ToString().ToUpper().TrimStart('N', '\'').TrimEnd('\'');
                            if (valorPropedad == "COD")
                                return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("HotfixScriptContributor.IsPersonalizable:" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns null when the parameters match. Otherwise it joins the source's tokens up to the
        /// first BEGIN with the target's tokens from its first BEGIN or DECLARE to the end of its
        /// statement. The result declares the source parameters around the body the target already
        /// has, with alterOrCreate written in place of CREATE.
        /// </summary>
        private DeploymentScriptStep GetNewStepFromCreateProcedureStepWhenParametersChanged(TSqlObject source, TSqlObject target, string alterOrCreate)
        {
            try
            {
                IEnumerable<TSqlObject> sourceParams = source.GetChildren(DacQueryScopes.All).Where(o => o.ObjectType.Name == "Parameter");
                IEnumerable<TSqlObject> targetParams = target.GetChildren(DacQueryScopes.All).Where(o => o.ObjectType.Name == "Parameter");
                bool anularBucle = false;
                // A differing count decides at once. With equal counts, a source name missing from
                // the target, or any difference in length, precision or scale, decides it and
                // stops the loop. Only those three size properties are compared.
                if (sourceParams.Count() != targetParams.Count())
                {
                    anularBucle = true;
                }
                else
                {
                    foreach (TSqlObject sourceParam in sourceParams)
                    {
                        // Parameters are matched by full name text, so order does not matter. For
                        // example, (@a, @b) against (@b, @a) with equal sizes counts as unchanged.
                        TSqlObject targetParam = targetParams.Where(p => p.Name.ToString() == sourceParam.Name.ToString()).FirstOrDefault();
                        if (targetParam == null)
                        {
                            anularBucle = true;
                            break;
                        }
                        else
                        {
                            int sourceLength = sourceParam.GetProperty<int>(Parameter.Length);
                            int targetLength = targetParam.GetProperty<int>(Parameter.Length);
                            int sourcePrecision = sourceParam.GetProperty<int>(Parameter.Precision);
                            int targetPrecision = targetParam.GetProperty<int>(Parameter.Precision);
                            int sourceScale = sourceParam.GetProperty<int>(Parameter.Scale);
                            int targetScale = targetParam.GetProperty<int>(Parameter.Scale);

                            if (sourceLength != targetLength || sourcePrecision != targetPrecision || sourceScale != targetScale)
                            {
                                anularBucle = true;
                                break;
                            }
                        }
                    }
                }
                if (!anularBucle)
                {
                    return null;
                }
                // Both definitions are reparsed from the models' scripts. The source statement is
                // the first CREATE PROCEDURE in the source's first batch.
                TSqlScript sourceScript = GetFragment(source.GetScript()) as TSqlScript;
                TSqlScript targetScript = GetFragment(target.GetScript()) as TSqlScript;
                CreateProcedureStatement sourcestatement = (CreateProcedureStatement)sourceScript.Batches.First().Statements.Where(ss => ss is CreateProcedureStatement).FirstOrDefault();
                CreateProcedureStatement targetstatement = null;

                System.Text.StringBuilder script = new System.Text.StringBuilder();

                foreach (TSqlBatch batch in targetScript.Batches)
                {
                    foreach (TSqlStatement statement in batch.Statements)
                    {
                        if (statement is CreateProcedureStatement)
                        {
                            targetstatement = (CreateProcedureStatement)statement;
                            bool retornoSalto = false;
                            int i;
                            // Copies source tokens, whitespace and comments included, from the
                            // start of the token stream until the first BEGIN. Example with ALTER:
                            // source CREATE PROCEDURE p @a INT AS BEGIN SELECT 1 END and target
                            // CREATE PROCEDURE p @a SMALLINT AS BEGIN SELECT 2 END give ALTER
                            // PROCEDURE p @a INT AS BEGIN SELECT 2 END.
                            for (i = 0; i <= sourcestatement.LastTokenIndex; i++)
                            {
                                TSqlTokenType type = sourcestatement.ScriptTokenStream[i].TokenType;
                                if (type == TSqlTokenType.Begin)
                                {
                                    break;
                                }
                                else if (type == TSqlTokenType.Create)
                                {
                                    script.Append(alterOrCreate);
                                }
                                else
                                {
                                    script.Append(sourcestatement.ScriptTokenStream[i].Text);
                                }
                            }
                            retornoSalto = false;
                            // Target tokens are skipped until the first BEGIN or DECLARE. That
                            // token and every later one through the statement's last token are
                            // then copied, and retornoSalto records that the body has started.
                            for (i = 0; i <= targetstatement.LastTokenIndex; i++)
                            {
                                TSqlTokenType type = targetstatement.ScriptTokenStream[i].TokenType;
                                if (retornoSalto)
                                {
                                    script.Append(targetstatement.ScriptTokenStream[i].Text);
                                }
                                else if (type == TSqlTokenType.Begin || type == TSqlTokenType.Declare)
                                {
                                    retornoSalto = true;
                                    script.Append(targetstatement.ScriptTokenStream[i].Text);
                                }
                            }
                        }
                    }
                }
                // A target script with no CREATE PROCEDURE is an error, rethrown below as
                // InvalidOperationException carrying this method's name.
                if (targetstatement == null)
                {
                    throw new Exception("Script estándar no válido. No se encontró statement CREATE PROCEDURE");
                }
                return new DeploymentScriptStep(script.ToString());
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("HotfixScriptContributor.GetNewStepFromCreateProcedureStepWhenParametersChanged:" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Function counterpart of the procedure rebuild, with the same parameter test and the same
        /// null result. Both scripts are split at the first AS token, so the source supplies the
        /// name, parameters and RETURNS clause, and the target supplies AS and the body.
        /// </summary>
        private DeploymentScriptStep GetNewStepFromCreateFunctionStepWhenParametersChanged(TSqlObject source, TSqlObject target, string alterOrCreate)
        {
            try
            {

                IEnumerable<TSqlObject> sourceParams = source.GetChildren(DacQueryScopes.All).Where(o => o.ObjectType.Name == "Parameter");
                IEnumerable<TSqlObject> targetParams = target.GetChildren(DacQueryScopes.All).Where(o => o.ObjectType.Name == "Parameter");
                bool anularBucle = false;
                // Same rules as the procedure check: the counts must match, then each source name
                // must exist in the target with equal length, precision and scale.
                if (sourceParams.Count() != targetParams.Count())
                {
                    anularBucle = true;
                }
                else
                {
                    foreach (TSqlObject sourceParam in sourceParams)
                    {
                        TSqlObject targetParam = targetParams.Where(p => p.Name.ToString() == sourceParam.Name.ToString()).FirstOrDefault();
                        if (targetParam == null)
                        {
                            anularBucle = true; break;
                        }
                        else
                        {
                            int sourceLength = sourceParam.GetProperty<int>(Parameter.Length);
                            int targetLength = targetParam.GetProperty<int>(Parameter.Length);
                            int sourcePrecision = sourceParam.GetProperty<int>(Parameter.Precision);
                            int targetPrecision = targetParam.GetProperty<int>(Parameter.Precision);
                            int sourceScale = sourceParam.GetProperty<int>(Parameter.Scale);
                            int targetScale = targetParam.GetProperty<int>(Parameter.Scale);

                            if (sourceLength != targetLength || sourcePrecision != targetPrecision || sourceScale != targetScale)
                            {
                                anularBucle = true;
                                break;
                            }
                        }
                    }
                }
                if (!anularBucle)
                {
                    return null;
                }
                TSqlScript sourceScript = GetFragment(source.GetScript()) as TSqlScript;
                TSqlScript targetScript = GetFragment(target.GetScript()) as TSqlScript;
                CreateFunctionStatement sourcestatement = (CreateFunctionStatement)sourceScript.Batches.First().Statements.Where(ss => ss is CreateFunctionStatement).FirstOrDefault();
                CreateFunctionStatement targetstatement = null;

                System.Text.StringBuilder script = new System.Text.StringBuilder();

                foreach (TSqlBatch batch in targetScript.Batches)
                {
                    foreach (TSqlStatement statement in batch.Statements)
                    {
                        if (statement is CreateFunctionStatement)
                        {
                            targetstatement = (CreateFunctionStatement)statement;
                            bool retornoSalto = false;
                            int i;
                            // Example with ALTER: source CREATE FUNCTION f(@x INT) RETURNS INT AS
                            // BEGIN RETURN 1 END and target CREATE FUNCTION f(@x SMALLINT) RETURNS
                            // INT AS BEGIN RETURN @x END give ALTER FUNCTION f(@x INT) RETURNS INT
                            // AS BEGIN RETURN @x END.
                            for (i = 0; i <= sourcestatement.LastTokenIndex; i++)
                            {
                                TSqlTokenType type = sourcestatement.ScriptTokenStream[i].TokenType;
                                if (type == TSqlTokenType.As)
                                {
                                    break;
                                }
                                else if (type == TSqlTokenType.Create)
                                {
                                    script.Append(alterOrCreate);
                                }
                                else
                                {
                                    script.Append(sourcestatement.ScriptTokenStream[i].Text);
                                }
                            }
                            retornoSalto = false;
                            // Target tokens before its first AS are dropped. From AS on,
                            // everything through the statement's last token is copied.
                            for (i = 0; i <= targetstatement.LastTokenIndex; i++)
                            {
                                TSqlTokenType type = targetstatement.ScriptTokenStream[i].TokenType;
                                if (retornoSalto)
                                {
                                    script.Append(targetstatement.ScriptTokenStream[i].Text);
                                }
                                else if (type == TSqlTokenType.As)
                                {
                                    retornoSalto = true;
                                    script.Append(targetstatement.ScriptTokenStream[i].Text);
                                }
                            }
                        }
                    }
                }
                if (targetstatement == null)
                {
                    throw new Exception("Script estándar no válido. No se encontró statement CREATE FUNCTION");
                }
                return new DeploymentScriptStep(script.ToString());
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("HotfixScriptContributor.GetNewStepFromCreateFunctionStepWhenParametersChanged:" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Builds a step that copies rows from the checked table into a new table, or returns null
        /// when no copy is made. The new name is zRenravia_Actualizaciones_, a yyyyMMddHHmmss
        /// timestamp from the local clock, an underscore and the table's base name. The table name
        /// is recorded in possibleLossTables before any of the later checks that can return null.
        /// </summary>
        private DeploymentScriptStep GetNewStepFromIfExistsStep(TSqlScript script)
        {
            try
            {
                string scriptString;
                generator.GenerateScript(script, out scriptString);
                // Reads the first table in the FROM of the EXISTS subquery and keeps only its base
                // name. Any other statement shape fails a cast here, and the failure is rethrown
                // below as an Exception carrying the original's full text.
                NamedTableReference table = ((((script.Batches[0].Statements[0] as IfStatement).Predicate as ExistsPredicate).Subquery.QueryExpression as QuerySpecification).FromClause.TableReferences[0] as NamedTableReference);
                string tablaOrigen = table.SchemaObject.BaseIdentifier.Value;
                if (possibleLossTables.Contains(tablaOrigen))
                    return null;
                possibleLossTables.Add(tablaOrigen);
                string tablaDestino = "zRenravia_Actualizaciones_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + tablaOrigen;
                string tablaOrigenSql = $"[{EscapeIdentifier(tablaOrigen)}]";
                string tablaDestinoSql = $"[{EscapeIdentifier(tablaDestino)}]";
                // The source object is the first difference whose source's last name part equals
                // the table name. When none exists, IsConfigurable gets null and returns false.
                TSqlObject tableSource = SchemaDifferences.Where(d => d.SourceObject != null && d.SourceObject.Name != null && d.SourceObject.Name.Parts.Last().Equals(tablaOrigen))
                    .FirstOrDefault()?.SourceObject;
                if (IsConfigurable(tableSource))
                {
                    return null;
                }

                //Si la tabla no existe en el modelo destino, genera la tabla de actualizaciones directamente
                if (SchemaDifferences.Where(d => d.SourceObject == null && d.TargetObject != null && d.TargetObject.Name != null && d.UpdateAction == SchemaUpdateAction.Delete
                    && d.TargetObject.Name.Parts.Last().Equals(tablaOrigen)).Count() > 0)
                {
                    // A table that exists only in the target and is being deleted is copied whole,
                    // all columns as they are, when it holds any row. No key is needed in this
                    // case.
                    return new DeploymentScriptStep($@"
IF EXISTS (SELECT TOP 1 1 FROM {tablaOrigenSql})
SELECT *
INTO {tablaDestinoSql}
FROM {tablaOrigenSql}
");
                }

                // Change differences for the table drive which columns are copied.
                var sourceDiffs = SchemaDifferences?.Where(d => d.SourceObject != null && d.TargetObject != null && d.TargetObject.Name != null && d.UpdateAction == SchemaUpdateAction.Change
                    && d.TargetObject.Name.Parts.Last().Equals(tablaOrigen));

                // A column is collected once in three cases: its change or delete difference has a
                // source column but no target column; its type differs; or its source precision or
                // scale is smaller than the target's. For example, decimal(18,4) in the target
                // becoming decimal(10,4) is collected because 10 < 18, while becoming
                // decimal(20,4) is not.
                List<string> columnas = new List<string>();
                foreach (var sourceDiff in sourceDiffs)
                {
                    foreach (var diff in sourceDiff.Children)
                    {
                        if (diff.DifferenceType == SchemaDifferenceType.Object)
                        {
                            if (diff.UpdateAction == SchemaUpdateAction.Change || diff.UpdateAction == SchemaUpdateAction.Delete)
                            {
                                if (diff.SourceObject != null && diff.SourceObject.ObjectType.Name == "Column")
                                {
                                    TSqlObject columnSource = diff.SourceObject;
                                    TSqlObject columnTarget = diff.TargetObject;
                                    string columna = columnSource.Name.Parts.Last();
                                    if (columnTarget == null)
                                    {
                                        if (!columnas.Contains(columna))
                                        { columnas.Add(columna); }
                                    }
                                    else
                                    {
                                        foreach (var childDiff in diff.Children)
                                        {
                                            // The break after a match ends the scan of this
                                            // column's child differences, since the column is
                                            // already collected.
                                            if (childDiff.Name == "Type")
                                            {
                                                if (columnas.Contains(columna))
                                                    break;
                                                columnas.Add(columna);
                                                break;
                                            }
                                            else if (childDiff.Name == "Precision")
                                            {
                                                int sourcePrecision = columnSource.GetProperty<int>(Column.Precision);
                                                int targetPrecision = columnTarget.GetProperty<int>(Column.Precision);
                                                if (sourcePrecision < targetPrecision)
                                                {
                                                    if (columnas.Contains(columna))
                                                        break;
                                                    columnas.Add(columna);
                                                    break;
                                                }
                                            }
                                            else if (childDiff.Name == "Scale")
                                            {
                                                int sourceScale = columnSource.GetProperty<int>(Column.Scale);
                                                int targetScale = columnTarget.GetProperty<int>(Column.Scale);
                                                if (sourceScale < targetScale)
                                                {
                                                    if (columnas.Contains(columna))
                                                        break;
                                                    columnas.Add(columna);
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // An empty list means no copy. It also guarantees that sourceDiffs has an element
                // before First is called below.
                if (columnas.Count() == 0)
                {
                    return null;
                }
                // The key is the primary key constraint hosted by the source table of the first
                // change difference. Without one the step yields nothing.
                TSqlObject primaryKey = sourceDiffs.First().SourceObject.GetReferencing(PrimaryKeyConstraint.Host, DacQueryScopes.All).FirstOrDefault();
                if (primaryKey == null)
                {
                    return null;
                }
                // The row filter uses only the changed columns, because it is built before key
                // columns are added. For Price and Code it reads NOT ([Price] IS NULL AND [Code]
                // IS NULL), which keeps rows where at least one of them has a value.
                string existColumnsString = $"NOT ([{string.Join("] IS NULL AND [", columnas.Select(EscapeIdentifier))}] IS NULL)";

                // Key columns are moved to the front in the order GetReferenced returns them. A
                // key column already in the list is removed first, so it appears only once.
                // Example: changed [Price, Code] with key Id gives [Id, Price, Code].
                int j = 0;
                foreach (TSqlObject column in primaryKey.GetReferenced(DacQueryScopes.All))
                {
                    if (column.ObjectType.Name == "Column")
                    {
                        string columna = column.Name.Parts.Last();
                        if (columnas.Contains(columna))
                        {
                            columnas.Remove(columna);
                        }
                        columnas.Insert(j, columna);
                        j = j + 1;
                    }
                }
                // For that example this gives [Id],[Price],[Code]. The copy step selects these
                // columns into the new table and uses the same filter in both the EXISTS test and
                // the WHERE.
                string tableColumns = $"[{string.Join("],[", columnas.Select(EscapeIdentifier))}]";
                return new DeploymentScriptStep($@"
IF EXISTS (SELECT TOP 1 1 FROM {tablaOrigenSql} WHERE {existColumnsString})
SELECT {tableColumns}
INTO {tablaDestinoSql}
FROM {tablaOrigenSql}
WHERE {existColumnsString}
");
            }
            catch (Exception ex)
            {
                throw new Exception("HotfixScriptContributor.GetNewStepFromIfExistsStep:" + ex.ToString());
            }
        }

    }
}
