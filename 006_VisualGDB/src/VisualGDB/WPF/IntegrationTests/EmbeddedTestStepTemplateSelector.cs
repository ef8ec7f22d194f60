/*
 * Chooses the data template for a test step by its concrete step type. Each step kind has its own
 * DataTemplate property. The checks run in a fixed order and return the template of the first type
 * that matches. Items matching none of the types fall back to the base selector.
 */
using System.Windows;
using System.Windows.Controls;
using static VisualGDB.Backend.Embedded.IntegrationTests.VisualGDBTestSet.EmbeddedIntegrationTest;

namespace VisualGDB.WPF.IntegrationTests
{
    public class EmbeddedTestStepTemplateSelector : DataTemplateSelector
    {
        public DataTemplate CreateBreakpoint { get; set; }
        public DataTemplate ResumeExecution { get; set; }
        public DataTemplate ModifyBreakpoint { get; set; }
        public DataTemplate RunGDBCommand { get; set; }
        public DataTemplate SetExpressionValue { get; set; }
        public DataTemplate SetNextStatement { get; set; }
        public DataTemplate CheckCondition { get; set; }
        public DataTemplate VerifyLocation { get; set; }
        public DataTemplate CreateTimeLabel { get; set; }
        public DataTemplate VerifyTimeLabel { get; set; }
        /// <summary>
        /// A null item fails every type check and so also reaches the base selector. A template
        /// property left unset returns null for its type.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var create = item as TestStep.CreateBreakpoint;
            if(create != null) return CreateBreakpoint;

            var resume = item as TestStep.ResumeExecution;
            if (resume != null) return ResumeExecution;

            var modify = item as TestStep.ModifyBreakpoint;
            if (modify != null) return ModifyBreakpoint;

            var runCommand = item as TestStep.RunGDBCommand;
            if (runCommand != null) return RunGDBCommand;

            var setValue = item as TestStep.SetExpressionValue;
            if (setValue != null) return SetExpressionValue;

            var next = item as TestStep.SetNextStatement;
            if (next != null) return SetNextStatement;

            var check = item as TestStep.CheckCondition;
            if (check != null) return CheckCondition;

            var verify = item as TestStep.VerifyLocation;
            if (verify != null) return VerifyLocation;

            var createTimeLabel = item as TestStep.CreateTimeLabel;
            if (createTimeLabel != null) return CreateTimeLabel;

            var verifyTimeLabel = item as TestStep.VerifyTimeLabel;
            if (verifyTimeLabel != null) return VerifyTimeLabel;

            return base.SelectTemplate(item, container);
        }
    }
}
