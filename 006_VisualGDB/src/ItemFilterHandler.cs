public delegate bool ItemFilterHandler(Evaluator evaluator, Scope2 scope, string name, string[] arguments);
