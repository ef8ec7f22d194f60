/*
 * Groups the C++ formatting options into four nested struct sections: indentation, spacing,
 * newline insertion and automatic formatting. It also declares the enums their fields take and
 * provides a ready-made set through Default. Many fields carry a SettingName attribute that pairs
 * the field with a stored name, which can differ from the field name. Some fields carry
 * PropertyDisplay text. StatementReader reads Indentation.DetectAdvancedCornerCases to decide
 * whether class, struct, union and enum statements are first checked for a function-declaration
 * shape. Every part is a value type, so copies are independent, and any field left unset is false
 * or the enum's first member.
 */
namespace CppEngine.Statements
{
    public struct StatementFormattingSettings
    {
        public const string CategoryName = "";
        public const string PageName = "Formatting";

        /// <summary>
        /// Sections are fields rather than properties, so in a writable variable a nested flag can
        /// be set in place, e.g. s.Spacing.AfterCommas = false; reading a section through a
        /// property getter or a readonly field gives a copy instead.
        /// </summary>
        public IndentationSettings Indentation;
        public SpacingSettings Spacing;
        /// <summary>
        /// PropertyDisplay takes two strings; both section-level uses here pass null as the second.
        /// </summary>
        [PropertyDisplay("Newline Insertion", null)]
        public NewlineSettings NewLines;
        [PropertyDisplay("Automatic Formatting", null)]
        public AutoFormatSettings AutoFormat;

        /// <summary>
        /// Builds a new value on each read, so changing the result never affects later reads.
        /// Fields not named in the initializers keep C# defaults: DetectAdvancedCornerCases and
        /// DoNotIndentTemplateContents are false, NewLines.BraceInitializers is Keep (the
        /// NewLineMode member with value 0), and spacing flags such as WithinCCast, BeforeCommas
        /// and WithinLambdaCaptures are false. Because DetectAdvancedCornerCases is false,
        /// StatementReader parses class, struct, union and enum statements as declarations without
        /// scanning ahead.
        /// </summary>
        public static StatementFormattingSettings Default
        {
            get
            {
                return new StatementFormattingSettings
                {
                    Indentation = new IndentationSettings
                    {
                        IndentBraces = false,
                        IndentCaseContents = true,
                        IndentAccessSpecifiers = false,
                        IndentCaseBraces = false,
                        IndentCaseLabels = false,
                        IndentBlockContents = true,
                        IndentExternBlockContents = true,
                        IndentNamespaceContents = true,
                        IndentLabels = LabelIndentation.Leftmost,
                        EnableParenthesisBasedIndentation = true,
                        KeepExistingParameterIndentation = true,
                        ResetPreprocessorDirectivesIndent = true,
                        IndentComments = true,
                        UnindentTypedClosingBraces = true
                    },
                    Spacing = new SpacingSettings
                    {
                        AfterControlBlockKeyword = true,
                        WithinControlBlock = false,
                        BetweenEmptyBraces = false,
                        EnumValueAlignment = AdvancedEnumAlignment.AssignmentToLongestName,
                        BraceInitializerAlignment = AdvancedEnumAlignment.NewlinesOnly,
                        AfterFunctionNames = false,
                        BetweenEmptyFunctionParentheses = false,
                        WithinFunctionParentheses = false,
                        BeforeSquareBrackets = false,
                        WithinSquareBrackets = false,
                        BeforeEmptySquareBrackets = true,
                        WithinEmptySquareBrackets = false,
                        GroupSquareBrackets = true,
                        AfterCommas = true,
                        BeforeInheritanceColon = true,
                        RemoveBeforeSemicolons = true,
                        AfterSemicolons = false,
                        RemoveSpacesAroundUnaryOperators = true,
                        BinaryOperators = SpacingMode.InsertSpaces,
                        AssignmentOperator = SpacingMode.InsertSpaces,
                        ConditionalOperator = SpacingMode.InsertSpaces,
                        BeforeLambdaArgs = false,
                        BeforePointerSign = true,
                        AfterPointerSign = false
                    },
                    NewLines = new NewlineSettings
                    {
                        ControlBlocks = NewLineMode.Keep,
                        NewControlBlocks = NewLineMode.Add,
                        Types = NewLineMode.Keep,
                        NewTypes = NewLineMode.Add,
                        Namespaces = NewLineMode.Keep,
                        NewNamespaces = NewLineMode.Add,
                        Functions = NewLineMode.Keep,
                        NewFunctions = NewLineMode.Add,
                        Else = true,
                        Catch = true,
                        While = false,
                        MemberInitializers = MemberInitializerLayout.StartLinesWithCommas,
                        Lambdas = NewLineMode.Keep,
                        AfterOpeningBrace = true,
                        BeforeEmptyStatements = true,
                        BeforeEmptyLoopBodies = SpaceOrNewLine.Space,
                        MultilineExpressions = false,
                        MultilineFunctionCallArguments = true,
                        MultilineInheritanceLists = true,
                        ControlBlocksExtraNewline = true,
                        TypesExtraNewline = true
                    },
                    AutoFormat = new AutoFormatSettings
                    {
                        Semicolon = true,
                        ClosingBrace = true,
                        BraceCompletion = true,
                        Pasting = true,
                        ElseKeyword = true,
                        AddSemicolonToTypeBodies = true
                    }
                };
            }
        }

        /// <summary>
        /// Indentation flags, mostly booleans; IndentLabels instead picks one of three label
        /// placements. The stored name can differ from the field name, e.g. IndentLabels is stored
        /// as IndentGotoLabels and EnableParenthesisBasedIndentation as AlignParameters.
        /// </summary>
        public struct IndentationSettings
        {
            [SettingName("IndentBraces")]
            public bool IndentBraces;
            [SettingName("IndentCaseContents")]
            public bool IndentCaseContents;
            [SettingName("IndentCaseLabels")]
            public bool IndentCaseLabels;
            [SettingName("IndentCaseBraces")]
            public bool IndentCaseBraces;
            [SettingName("IndentAccessSpecifiers")]
            public bool IndentAccessSpecifiers;
            [SettingName("IndentBlockContents")]
            public bool IndentBlockContents;
            /// <summary>
            /// Has no SettingName, like IndentComments and every field from
            /// ResetPreprocessorDirectivesIndent down.
            /// </summary>
            public bool IndentExternBlockContents;
            [SettingName("IndentNamespaceContents")]
            public bool IndentNamespaceContents;
            [SettingName("IndentGotoLabels")]
            public LabelIndentation IndentLabels;
            [SettingName("AlignParameters")]
            [PropertyDisplay("Indent Parenthesis Contents", "Specifies whether to align text within parentheses (e.g. function arguments) to the location of the opening parenthesis.")]
            public bool EnableParenthesisBasedIndentation;
            /// <summary>
            /// Its description text points to EnableParenthesisBasedIndentation just above, so
            /// reordering these two fields changes what "the setting above" refers to; Default sets
            /// both true.
            /// </summary>
            [SettingName("PreserveParameterIndentation")]
            [PropertyDisplay(null, "Specifies whether the indentation of existing function parameters will be preserved or replaced using the setting above.")]
            public bool KeepExistingParameterIndentation;
            [PropertyDisplay("Un-indent Preprocessor Directives", "Specifies whether to remove indentation for preprocessor directives.")]
            public bool ResetPreprocessorDirectivesIndent;
            public bool IndentComments;
            /// <summary>
            /// Read by StatementReader.ParseStatement: when true, a class, struct, union or enum
            /// statement whose upcoming tokens reach '(' before any '{' or ':' is parsed as an
            /// expression statement instead of a type.
            /// </summary>
            [PropertyDisplay("Advanced Function Detection", "Enables extra checks to tell apart complex function declarations from class declarations.")]
            public bool DetectAdvancedCornerCases;
            [PropertyDisplay("Don't indent template contents", null)]
            public bool DoNotIndentTemplateContents;
            [PropertyDisplay("Unindent Freshly Typed '}'", null)]
            public bool UnindentTypedClosingBraces;

            /// <summary>
            /// Always returns false; it reads no field and has no stored setting.
            /// </summary>
            public bool UseNewIndentationEngine
            {
                get { return false; }
            }
        }

        /// <summary>
        /// Shared by SpacingSettings.EnumValueAlignment and BraceInitializerAlignment; None is the
        /// 0 value, so an unset field of this type means None.
        /// </summary>
        public enum AdvancedEnumAlignment
        {
            None,
            NewlinesOnly,
            AssignmentToLongestName,
            ValueToLongestName,
        }

        /// <summary>
        /// Flags for typing and pasting events; ElseKeyword has no SettingName, and
        /// AddSemicolonToTypeBodies has no display text.
        /// </summary>
        public struct AutoFormatSettings
        {
            [PropertyDisplay("Auto-format when ';' is typed", null)]
            [SettingName("AutoFormatOnSemicolon")]
            public bool Semicolon;
            [PropertyDisplay("Auto-format when '}' is typed", null)]
            [SettingName("AutoFormatOnClosingBrace")]
            public bool ClosingBrace;
            [PropertyDisplay("Auto-format when '{' is typed", null)]
            [SettingName("AutoFormatOnBraceCompletion")]
            public bool BraceCompletion;
            [PropertyDisplay("Auto-format when pasting text", null)]
            [SettingName("AutoFormatOnPaste")]
            public bool Pasting;
            [PropertyDisplay("Auto-format when 'else' is typed", null)]
            public bool ElseKeyword;
            [SettingName("AddSemicolonForClassTypes")]
            public bool AddSemicolonToTypeBodies;
        }

        public enum LabelIndentation
        {
            LessOneIndent,
            Leftmost,
            None,
        }

        /// <summary>
        /// Default uses StartLinesWithCommas; an unset field gets Unmodified, the 0 value.
        /// </summary>
        public enum MemberInitializerLayout
        {
            Unmodified,
            NormalizeSpaces,
            StartLinesWithCommas,
            EndLinesWithCommas,
        }

        /// <summary>
        /// Used in pairs in NewlineSettings: one field for existing constructs (e.g. ControlBlocks)
        /// and a New-prefixed one (e.g. NewControlBlocks). Default keeps the former and adds for
        /// the latter. Keep is the 0 value.
        /// </summary>
        public enum NewLineMode
        {
            Keep,
            Remove,
            Add,
        }

        /// <summary>
        /// Only the brace fields for existing constructs, the three keyword flags and Lambdas carry
        /// SettingName; the New-prefixed fields, BraceInitializers, the Multiline flags and the
        /// rest have none.
        /// </summary>
        public struct NewlineSettings
        {
            [SettingName("NewlineControlBlockBrace")]
            public NewLineMode ControlBlocks;
            public NewLineMode NewControlBlocks;
            [SettingName("NewlineTypeBrace")]
            public NewLineMode Types;
            public NewLineMode NewTypes;
            [SettingName("NewlineNamespaceBrace")]
            public NewLineMode Namespaces;
            public NewLineMode NewNamespaces;
            [SettingName("NewlineFunctionBrace")]
            public NewLineMode Functions;
            public NewLineMode NewFunctions;
            [SettingName("NewlineKeywordElse")]
            [PropertyDisplay("Before 'else' keyword", null)]
            public bool Else;
            /// <summary>
            /// Default sets Else and Catch true but While false.
            /// </summary>
            [PropertyDisplay("Before 'while' keyword", null)]
            [SettingName("NewlineKeywordWhile")]
            public bool While;
            [PropertyDisplay("Before 'catch' keyword", null)]
            [SettingName("NewlineKeywordCatch")]
            public bool Catch;
            public MemberInitializerLayout MemberInitializers;
            [SettingName("NewlineLambdaBrace")]
            public NewLineMode Lambdas;
            public bool AfterOpeningBrace;
            public bool BeforeEmptyStatements;
            /// <summary>
            /// Default picks Space; an unset value would be Nothing.
            /// </summary>
            public SpaceOrNewLine BeforeEmptyLoopBodies;
            /// <summary>
            /// Not set by Default, so it stays Keep.
            /// </summary>
            public NewLineMode BraceInitializers;
            public bool MultilineFunctionCallArguments;
            public bool MultilineExpressions;
            public bool MultilineInheritanceLists;
            [PropertyDisplay("Extra new line for new control blocks", "Allows inserting an extra newline when a new control block is created by typing '{'")]
            public bool ControlBlocksExtraNewline;
            [PropertyDisplay("Extra new line for new types", "Allows inserting an extra newline when a new type body is defined by typing '{'")]
            public bool TypesExtraNewline;
        }

        public enum SpaceOrNewLine
        {
            Nothing,
            Space,
            Newline,
        }

        /// <summary>
        /// Three-way choice used for the operator fields, unlike the plain booleans elsewhere;
        /// KeepSpaces is the 0 value, and Default uses InsertSpaces for all three operator fields.
        /// </summary>
        public enum SpacingMode
        {
            KeepSpaces,
            RemoveSpaces,
            InsertSpaces,
        }

        /// <summary>
        /// For RemoveBeforeSemicolons, RemoveSpacesAroundUnaryOperators and
        /// RemoveSpacesAroundScopeOperators, true names a removal. AfterControlBlockKeyword is
        /// stored as SpaceBeforeControlBlockParenthesis, and AfterFunctionNames as
        /// SpaceBeforeFunctionParenthesis, so field and stored names describe the same gap from
        /// opposite sides.
        /// </summary>
        public struct SpacingSettings
        {
            [SettingName("SpaceBeforeControlBlockParenthesis")]
            public bool AfterControlBlockKeyword;
            [SettingName("SpaceWithinControlBlockParentheses")]
            public bool WithinControlBlock;
            [SettingName("SpaceBetweenEmptyBraces")]
            public bool BetweenEmptyBraces;
            public AdvancedEnumAlignment EnumValueAlignment;
            public AdvancedEnumAlignment BraceInitializerAlignment;
            [SettingName("SpaceBeforeFunctionParenthesis")]
            public bool AfterFunctionNames;
            [SettingName("SpaceWithinFunctionParentheses")]
            public bool WithinFunctionParentheses;
            [SettingName("SpaceBetweenEmptyFunctionParentheses")]
            public bool BetweenEmptyFunctionParentheses;
            [SettingName("SpaceBeforeBracket")]
            public bool BeforeSquareBrackets;
            [SettingName("SpaceBeforeEmptyBracket")]
            public bool BeforeEmptySquareBrackets;
            [SettingName("SpaceBetweenEmptyBrackets")]
            public bool WithinEmptySquareBrackets;
            [SettingName("SpaceWithinBrackets")]
            public bool WithinSquareBrackets;
            [SettingName("GroupBrackets")]
            public bool GroupSquareBrackets;
            /// <summary>
            /// The C-style cast fields, and several below such as BeforeCommas,
            /// BeforeConstructorColon and the lambda capture flags, are not set by Default and so
            /// are false.
            /// </summary>
            [SettingName("SpaceWithinCastParentheses")]
            [PropertyDisplay("Within C-Style Cast", null)]
            public bool WithinCCast;
            [SettingName("SpaceAfterCastParenthesis")]
            [PropertyDisplay("After C-Style Cast", null)]
            public bool AfterCCast;
            [SettingName("SpaceWithinExpressionParentheses")]
            public bool WithinParenthesizedExpression;
            [SettingName("SpaceBeforeInitListBrace")]
            public bool BeforeBraceInitializer;
            [SettingName("SpaceWithinInitListBraces")]
            public bool WithinBraceInitializer;
            [SettingName("SpaceBeforeComma")]
            public bool BeforeCommas;
            [SettingName("SpaceAfterComma")]
            public bool AfterCommas;
            [SettingName("TrimSpaceAroundScope")]
            public bool RemoveSpacesAroundScopeOperators;
            [SettingName("SpaceBeforeInheritanceColon")]
            public bool BeforeInheritanceColon;
            [SettingName("RemoveSpaceBeforeSemicolon")]
            public bool RemoveBeforeSemicolons;
            [SettingName("SpaceAfterSemicolon")]
            public bool AfterSemicolons;
            [SettingName("SpaceBeforeConstructorColon")]
            public bool BeforeConstructorColon;
            [SettingName("TrimSpaceUnaryOperator")]
            public bool RemoveSpacesAroundUnaryOperators;
            [SettingName("SpaceAroundBinaryOperator")]
            public SpacingMode BinaryOperators;
            [SettingName("SpaceAroundAssignmentOperator")]
            public SpacingMode AssignmentOperator;
            [SettingName("SpaceAroundConditionalOperator")]
            public SpacingMode ConditionalOperator;
            [SettingName("SpaceBeforeLambdaParenthesis")]
            public bool BeforeLambdaArgs;
            [SettingName("SpaceWithinLambdaBrackets")]
            public bool WithinLambdaCaptures;
            [SettingName("SpaceBetweenEmptyLambdaBrackets")]
            public bool WithinEmptyLambdaCaptures;
            /// <summary>
            /// The pointer flags have display text but no SettingName; Default puts the space
            /// before the sign, not after it.
            /// </summary>
            [PropertyDisplay("Before Pointer/Reference Specifier", null)]
            public bool BeforePointerSign;
            [PropertyDisplay("After Pointer/Reference Specifier", null)]
            public bool AfterPointerSign;
        }
    }
}
