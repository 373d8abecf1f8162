using System;
using System.Collections.Generic;
namespace BraraLor.Core.Syntax
{
	public sealed record GotoStatement : BasicStatement
	{
		public int TargetLine { get; init; }
		public GotoStatement(int TargetLine, int SourceLine) : base(SourceLine)
		{
			this.TargetLine = TargetLine;
		}
		public void Deconstruct(out int TargetLine, out int SourceLine)
		{
			TargetLine = this.TargetLine;
			SourceLine = this.SourceLine;
		}
	}
	public sealed record GosubStatement : BasicStatement
	{
		public BasicExpression Target { get; init; }
		public int? TargetLine
		{
			get
			{
				if (Target is NumberExpression numberExpression && numberExpression.Value == Math.Truncate(numberExpression.Value))
				{
					double num = numberExpression.Value;
					if (num >= 1.0 && num <= 65535.0)
					{
						return (int)numberExpression.Value;
					}
				}
				return null;
			}
		}
		public GosubStatement(BasicExpression Target, int SourceLine) : base(SourceLine)
		{
			this.Target = Target;
		}
		public void Deconstruct(out BasicExpression Target, out int SourceLine)
		{
			Target = this.Target;
			SourceLine = this.SourceLine;
		}
	}
	public sealed record ReturnStatement : BasicStatement
	{
		public ReturnStatement(int SourceLine) : base(SourceLine)
		{
		}
		public void Deconstruct(out int SourceLine)
		{
			SourceLine = this.SourceLine;
		}
	}
	public sealed record ForStatement : BasicStatement
	{
		public string Name { get; init; }
		public BasicExpression Start { get; init; }
		public BasicExpression End { get; init; }
		public BasicExpression Step { get; init; }
		public ForStatement(string Name, BasicExpression Start, BasicExpression End, BasicExpression Step, int SourceLine) : base(SourceLine)
		{
			this.Name = Name;
			this.Start = Start;
			this.End = End;
			this.Step = Step;
		}
		public void Deconstruct(out string Name, out BasicExpression Start, out BasicExpression End, out BasicExpression Step, out int SourceLine)
		{
			Name = this.Name;
			Start = this.Start;
			End = this.End;
			Step = this.Step;
			SourceLine = this.SourceLine;
		}
	}
	public sealed record NextStatement : BasicStatement
	{
		public string Name { get; init; }
		public NextStatement(string Name, int SourceLine) : base(SourceLine)
		{
			this.Name = Name;
		}
		public void Deconstruct(out string Name, out int SourceLine)
		{
			Name = this.Name;
			SourceLine = this.SourceLine;
		}
	}
	public sealed record WhileStatement : BasicStatement
	{
		public BasicExpression Condition { get; init; }
		public WhileStatement(BasicExpression Condition, int SourceLine) : base(SourceLine)
		{
			this.Condition = Condition;
		}
		public void Deconstruct(out BasicExpression Condition, out int SourceLine)
		{
			Condition = this.Condition;
			SourceLine = this.SourceLine;
		}
	}
	public sealed record WendStatement : BasicStatement
	{
		public WendStatement(int SourceLine) : base(SourceLine)
		{
		}
		public void Deconstruct(out int SourceLine)
		{
			SourceLine = this.SourceLine;
		}
	}
	public sealed record DataStatement : BasicStatement
	{
		public IReadOnlyList<BasicValue> Values { get; init; }
		public DataStatement(IReadOnlyList<BasicValue> Values, int SourceLine) : base(SourceLine)
		{
			this.Values = Values;
		}
		public void Deconstruct(out IReadOnlyList<BasicValue> Values, out int SourceLine)
		{
			Values = this.Values;
			SourceLine = this.SourceLine;
		}
	}
	public sealed record ReadStatement : BasicStatement
	{
		public IReadOnlyList<string> Names { get; init; }
		public ReadStatement(IReadOnlyList<string> Names, int SourceLine) : base(SourceLine)
		{
			this.Names = Names;
		}
		public void Deconstruct(out IReadOnlyList<string> Names, out int SourceLine)
		{
			Names = this.Names;
			SourceLine = this.SourceLine;
		}
	}
}
