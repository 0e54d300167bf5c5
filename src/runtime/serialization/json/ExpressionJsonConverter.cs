/*
 * Converts LINQ expression trees to Json.NET objects and back, so that a predicate can be sent as
 * text. WriteJson walks the tree with ToJson and writes each node's NodeType and Type along with
 * the children that kind of node has. A captured variable is evaluated at that point and written
 * as a constant. ReadJson rebuilds the tree with FromJson, which shares one parameter table across
 * the whole tree, so that every use of a lambda parameter resolves to the ParameterExpression made
 * when its lambda was read. Types are written as full names, or as arrays for constructed
 * generics, and methods as their declaring type, name, generic arguments and parameter types, and
 * reflection finds them again on read.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace com.galnotia.sw.core.system.runtime.serialization.json
{
    /// <summary>
    /// Writes an expression tree as JSON and builds it again from that JSON. Types are named by their
    /// full name and found in the given assembly, else among the framework's.
    /// </summary>
    public class ExpressionJsonConverter : JsonConverter
    {
        /// <summary>
        /// Member and method lookups on read search every access level and both static and instance
        /// members, so a name is found whatever its visibility.
        /// </summary>
        private const BindingFlags ALL_MEMBERS = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// ToType searches this assembly first when it resolves a type name.
        /// </summary>
        private readonly Assembly Assembly;

        public ExpressionJsonConverter(Assembly Assembly)
        {
            this.Assembly = Assembly;
        }

        public override bool CanConvert(Type ObjectType)
        {
            // This matches every Expression subtype, including Expression<TDelegate>.
            return typeof(Expression).IsAssignableFrom(ObjectType);
        }

        public override void WriteJson(JsonWriter Writer, object Value, JsonSerializer Serializer)
        {
            ToJson((Expression)Value).WriteTo(Writer);
        }

        public override object ReadJson(JsonReader Reader, Type ObjectType, object ExistingValue, JsonSerializer Serializer)
        {
            // Each read gets a new parameter table, so parameters from one read never leak into
            // the next.
            return FromJson(JObject.Load(Reader), new Dictionary<string, ParameterExpression>());
        }

        private JToken ToJson(Expression Node)
        {
            // Every node carries NodeType and Type, because FromJson needs Type to rebuild
            // lambdas, constants, conditionals, unary nodes and array element types.
            var Json = new JObject { ["NodeType"] = Node.NodeType.ToString(), ["Type"] = ToJson(Node.Type) };
            switch (Node)
            {
                case LambdaExpression Lambda:
                    // The parameters go through the same ToJson and become Parameter nodes, but
                    // FromJson reads only their Name and Type.
                    Json["Parameters"] = new JArray(Lambda.Parameters.Select(ToJson));
                    Json["Body"] = ToJson(Lambda.Body);
                    break;
                case ParameterExpression Parameter:
                    Json["Name"] = Parameter.Name;
                    break;
                case ConstantExpression Constant:
                    // On read the value goes back through ToObject(Type), so it has to survive a
                    // JSON round trip as its declared type. For example, a captured 18 is written
                    // with Type Int32 and Value 18.
                    Json["Value"] = Constant.Value == null ? JValue.CreateNull() : JToken.FromObject(Constant.Value);
                    break;
                // This is a field or property chain that ends in a constant, such as a local read
                // by the lambda. In x => x.Age >= Min, the read of Min is replaced by the constant
                // 18.
                case MemberExpression Member when Member.Expression != null && IsCaptured(Member.Expression):
                    // A captured variable travels as the value it holds.
                    return ToJson(Expression.Constant(Evaluate(Member), Member.Type));
                case MemberExpression Member:
                    // There is no Expression key for a static member. On read, Child then returns
                    // null and MakeMemberAccess receives null.
                    if (Member.Expression != null) Json["Expression"] = ToJson(Member.Expression);
                    // The member is found again only by its declaring type and name, and the first
                    // match from GetMember is used.
                    Json["Member"] = new JObject { ["DeclaringType"] = ToJson(Member.Member.DeclaringType), ["Name"] = Member.Member.Name };
                    break;
                case MethodCallExpression Call:
                    if (Call.Object != null) Json["Object"] = ToJson(Call.Object);
                    Json["Method"] = ToJson(Call.Method);
                    Json["Arguments"] = new JArray(Call.Arguments.Select(ToJson));
                    break;
                case BinaryExpression Binary:
                    Json["Left"] = ToJson(Binary.Left);
                    Json["Right"] = ToJson(Binary.Right);
                    // MakeBinary needs IsLiftedToNull and any operator method to rebuild lifted
                    // comparisons and user-defined operators exactly.
                    Json["IsLiftedToNull"] = Binary.IsLiftedToNull;
                    if (Binary.Method != null) Json["Method"] = ToJson(Binary.Method);
                    break;
                case UnaryExpression Unary:
                    Json["Operand"] = ToJson(Unary.Operand);
                    if (Unary.Method != null) Json["Method"] = ToJson(Unary.Method);
                    break;
                case ConditionalExpression Conditional:
                    Json["Test"] = ToJson(Conditional.Test);
                    Json["IfTrue"] = ToJson(Conditional.IfTrue);
                    Json["IfFalse"] = ToJson(Conditional.IfFalse);
                    break;
                // Only TypeIs is written. TypeEqual uses the same node class but falls through to
                // the default branch and throws.
                case TypeBinaryExpression TypeBinary when Node.NodeType == ExpressionType.TypeIs:
                    Json["Expression"] = ToJson(TypeBinary.Expression);
                    Json["TypeOperand"] = ToJson(TypeBinary.TypeOperand);
                    break;
                // Only NewArrayInit is written, as in new[] { 17, 45 }. NewArrayBounds throws.
                case NewArrayExpression NewArray when Node.NodeType == ExpressionType.NewArrayInit:
                    Json["Expressions"] = new JArray(NewArray.Expressions.Select(ToJson));
                    break;
                default:
                    // Any other node is refused here. For example, new Person() is a New node, and
                    // the message names it.
                    throw new NotSupportedException("Expression node " + Node.NodeType + " is not supported.");
            }
            return Json;
        }

        private Expression FromJson(JToken Json, Dictionary<string, ParameterExpression> Parameters)
        {
            // Enum.Parse reverses the NodeType.ToString() that ToJson wrote.
            var NodeType = (ExpressionType)Enum.Parse(typeof(ExpressionType), (string)Json["NodeType"]);
            var Type = ToType(Json["Type"]);
            // Child returns null for an absent key. This is how a static call's missing Object, or
            // a static member's missing Expression, reaches the factory methods.
            Func<string, Expression> Child = Name => Json[Name] == null ? null : FromJson(Json[Name], Parameters);
            switch (NodeType)
            {
                case ExpressionType.Lambda:
                    // Each parameter is registered under its name before the body is read, so
                    // Parameter nodes in the body find it. A nested lambda that reuses a name
                    // overwrites the entry.
                    var LambdaParameters = Json["Parameters"].Select(p => Parameters[(string)p["Name"]] = Expression.Parameter(ToType(p["Type"]), (string)p["Name"])).ToList();
                    return Expression.Lambda(Type, Child("Body"), LambdaParameters);
                case ExpressionType.Parameter:
                    // This lookup only works if an enclosing lambda has already registered the
                    // name.
                    return Parameters[(string)Json["Name"]];
                case ExpressionType.Constant:
                    return Expression.Constant(Json["Value"].ToObject(Type), Type);
                case ExpressionType.MemberAccess:
                    return Expression.MakeMemberAccess(Child("Expression"), ToType(Json["Member"]["DeclaringType"]).GetMember((string)Json["Member"]["Name"], ALL_MEMBERS).First());
                case ExpressionType.Call:
                    return Expression.Call(Child("Object"), ToMethod(Json["Method"]), Json["Arguments"].Select(a => FromJson(a, Parameters)));
                case ExpressionType.Conditional:
                    return Expression.Condition(Child("Test"), Child("IfTrue"), Child("IfFalse"), Type);
                case ExpressionType.TypeIs:
                    return Expression.TypeIs(Child("Expression"), ToType(Json["TypeOperand"]));
                case ExpressionType.NewArrayInit:
                    // Type here is the array type, for example Int32[], so GetElementType returns
                    // Int32.
                    return Expression.NewArrayInit(Type.GetElementType(), Json["Expressions"].Select(e => FromJson(e, Parameters)));
            }
            // Binary and unary kinds are not listed in the switch. They are told apart by the key
            // ToJson wrote: Left means binary and Operand means unary. For example, the Not in
            // !x.Name.StartsWith("A") carries Operand and goes to MakeUnary.
            var Method = Json["Method"] == null ? null : ToMethod(Json["Method"]);
            if (Json["Left"] != null)
                return Expression.MakeBinary(NodeType, Child("Left"), Child("Right"), (bool)Json["IsLiftedToNull"], Method);
            if (Json["Operand"] != null)
                return Expression.MakeUnary(NodeType, Child("Operand"), Type, Method);
            throw new NotSupportedException("Expression node " + NodeType + " is not supported.");
        }

        /// <summary>
        /// True when the node reads a constant, or a field or property of one: a captured variable.
        /// </summary>
        private static bool IsCaptured(Expression Node)
        {
            // The check recurses down the member chain until it reaches a constant or something
            // else, such as the lambda parameter x, which is not captured.
            return Node is ConstantExpression || (Node is MemberExpression Member && Member.Expression != null && IsCaptured(Member.Expression));
        }

        private static object Evaluate(Expression Node)
        {
            if (Node is ConstantExpression Constant) return Constant.Value;
            var Member = (MemberExpression)Node;
            var Target = Evaluate(Member.Expression);
            // Evaluation works from the constant outward, reading each field or property through
            // reflection on the value of the link before it.
            return Member.Member is FieldInfo Field ? Field.GetValue(Target) : ((PropertyInfo)Member.Member).GetValue(Target);
        }

        private JToken ToJson(MethodInfo Method)
        {
            // The parameter types are recorded so that ToMethod can tell overloads apart.
            return new JObject
            {
                ["DeclaringType"] = ToJson(Method.DeclaringType),
                ["Name"] = Method.Name,
                ["GenericArguments"] = new JArray(Method.GetGenericArguments().Select(ToJson)),
                ["Parameters"] = new JArray(Method.GetParameters().Select(p => ToJson(p.ParameterType)))
            };
        }

        private MethodInfo ToMethod(JToken Json)
        {
            var GenericArguments = Json["GenericArguments"].Select(ToType).ToArray();
            var ParameterTypes = Json["Parameters"].Select(ToType).ToList();
            // Candidates are narrowed by name and generic arity, generic definitions are closed
            // with the recorded arguments, and then the first candidate whose parameter types
            // equal the recorded list is used. For example, Enumerable.Contains<Int32> with
            // (IEnumerable<Int32>, Int32) matches the two-parameter overload and not the one that
            // takes a comparer.
            return ToType(Json["DeclaringType"]).GetMethods(ALL_MEMBERS)
                .Where(m => m.Name == (string)Json["Name"] && m.GetGenericArguments().Length == GenericArguments.Length)
                .Select(m => m.IsGenericMethodDefinition ? m.MakeGenericMethod(GenericArguments) : m)
                .First(m => m.GetParameters().Select(p => p.ParameterType).SequenceEqual(ParameterTypes));
        }

        /// <summary>
        /// A type is its full name; a constructed generic type is an array of its definition and its
        /// arguments.
        /// </summary>
        private JToken ToJson(Type Type)
        {
            // List<int> is written as an array holding the full name of List`1 followed by the
            // full name of System.Int32, and ToType calls MakeGenericType on that pair.
            if (Type.IsGenericType && !Type.IsGenericTypeDefinition)
                return new JArray(new[] { ToJson(Type.GetGenericTypeDefinition()) }.Concat(Type.GetGenericArguments().Select(ToJson)));
            return Type.FullName;
        }

        private Type ToType(JToken Json)
        {
            if (Json is JArray Generic)
                return ToType(Generic[0]).MakeGenericType(Generic.Skip(1).Select(ToType).ToArray());
            var Name = (string)Json;
            // Names are looked up in order: the given assembly, then Type.GetType (the calling
            // assembly and the core library), then every loaded assembly. The first type found is
            // used.
            return Assembly.GetType(Name) ?? Type.GetType(Name) ??
                AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(Name)).FirstOrDefault(t => t != null) ??
                throw new TypeLoadException("Type " + Name + " was not found.");
        }
    }
}
