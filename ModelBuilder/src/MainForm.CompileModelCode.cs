/*
 * Turns the model's screen elements into C# source, compiles it and runs it to render the device
 * screen preview. Elements are sorted by their list-box text. Rules then become if blocks, labels
 * fill parallel arrays of text, position, font size, alignment and visibility, and macros become
 * plugin calls. The resulting code replaces %ModelCode% in a template. Model.cs, one file per
 * macro with code and, when enabled, TransformMacro.cs are written to the application folder
 * before CompilerUtils.Compile runs. True comes back only when compiling and then executing the
 * resulting DLL both succeed; otherwise the compiler or execution message is shown on picPreview
 * through errDeviceView.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Drawing.Drawing2D;
using System.Xml.Serialization;
using ModelBuilder.DeviceView;
using ModelBuilder.Utils;

namespace ModelBuilder
{
    public partial class MainForm : Form
    {
	  private bool CompileModelCode()
	  {
		bool result = false;
		
            // Each kept label adds its entries to these lists in the same step, and the emitting
            // loop reads index x from all of them up to Texts.Count. RuleTestStrings and ruleCode
            // pair up the same way for rules.
            List<String> Texts = new List<string>();
            List<Int32> Lefts = new List<Int32>();
            List<Int32> Tops = new List<Int32>();
            List<Int32> Sizes = new List<Int32>();
            List<Boolean> AlignsRight = new List<Boolean>();
            List<string> ElementNames = new List<string>();
            List<Boolean> Hiddens = new List<Boolean>();
            List<string> RuleTestStrings = new List<string>();
            List<string> ruleCode = new List<string>();

            // The typed collections are rebuilt from ScreenElements on every compile, so clearing
            // first keeps elements from earlier compiles from piling up. Types are matched
            // exactly, so a subclass of these types lands in none of them.
            currentModel.ScreenRules.Clear();
            currentModel.StaticTextLabels.Clear();
            currentModel.ProgramVariableLabels.Clear();
            currentModel.Macros.Clear();
            currentModel.RatioIndices.Clear();

            foreach (ScreenElement elem in currentModel.ScreenElements)
            {
                if (elem.GetType() == typeof(ScreenRule))
                {
                    currentModel.ScreenRules.Add((ScreenRule)elem);
                }
                else if (elem.GetType() == typeof(Macro))
                {
                    currentModel.Macros.Add((Macro)elem);
                }
                else if (elem.GetType() == typeof(ProgramVariableLabel))
                {
                    currentModel.ProgramVariableLabels.Add((ProgramVariableLabel)elem);
                }
                else if (elem.GetType() == typeof(StaticTextLabel))
                {
                    currentModel.StaticTextLabels.Add((StaticTextLabel)elem);
                }
                else if (elem.GetType() == typeof(SimulatedEnvironment))
                {
                    // With several SimulatedEnvironment elements, the last one in the list wins,
                    // both here and in the se loop below.
                    currentModel.SimulatedEnvironment = (SimulatedEnvironment)elem;
                }
                else if (elem.GetType() == typeof(RatioIndexLabel))
                {
                    currentModel.RatioIndices.Add((RatioIndexLabel)elem);
                }
            }

            // organize the collection on screen so it is not listed randomly in the code
            string[] keys = new string[lstScreenElements.Items.Count];
            // keys keeps the list-box order, which the lookup below treats as matching
            // ScreenElements index for index, while vals is sorted with the invariant culture.
            // Looking each sorted text up in keys gives the element's original position. With two
            // items of the same text, IndexOf returns the first both times, so that element is
            // emitted twice and the other not at all.
            string[] vals = new string[lstScreenElements.Items.Count];
            lstScreenElements.Items.CopyTo(keys, 0);
            lstScreenElements.Items.CopyTo(vals, 0);
            Array.Sort(vals, StringComparer.InvariantCulture);

            List<ScreenElement> newScreenElementOrder = new List<ScreenElement>();
            for (int i = 0; i < vals.Length; i++)
            {
                newScreenElementOrder.Add(currentModel.ScreenElements[Array.IndexOf(keys, vals[i])]);
            }

            // Macro call code is gathered here and emitted after all element and rule code.
            List<string> macroScript = new List<string>();

            //create a list of labels that are simulation text
            SimulatedEnvironment se = null;
            foreach (ScreenElement elem in currentModel.ScreenElements)
            {
                if (elem.GetType() == typeof(SimulatedEnvironment))
                {
                    se = (SimulatedEnvironment)elem;
                }
            }
            // ignoreText is filled by hide rules and read by labels in the same pass, so a rule
            // only removes labels that come after it in the sorted order.
            List<string> ignoreText = new List<string>();

            // BeepCounter ends as the total number of beeps over all rules and sizes the generated
            // Beeps array. MacroCounter counts macros with Save set and sizes MacroNames and
            // MacroValues.
            int BeepCounter = 0;
            int MacroCounter = 0;
            foreach (ScreenElement elem in newScreenElementOrder)
            {
                if (elem.GetType() == typeof(ScreenRule))
                {
                    ScreenRule sr = (ScreenRule)elem;

                    bool ignoreRule = false;

                    string RuleTestString = "";
                    // Enum values print by name, so a GreaterThan rule on Prediction1 with value 5
                    // becomes "(Prediction1 > 5)".
                    RuleTestString += "(" + sr.Variable; //put the name of the variable to test

                    if (sr.Condition == ScreenRule.ScreenRuleConditionType.GreaterThan) //set the conditional operator
                        RuleTestString += " > ";
                    else if (sr.Condition == ScreenRule.ScreenRuleConditionType.LessThan) //set the conditional operator
                        RuleTestString += " < ";
                    else if (sr.Condition == ScreenRule.ScreenRuleConditionType.DoesNotEqual) //set the conditional operator
                        RuleTestString += " != ";
                    else if (sr.Condition == ScreenRule.ScreenRuleConditionType.Equals) //set the conditional operator
                        RuleTestString += " == ";

                    // These variables are compared as written, so the value goes in unquoted and
                    // has to be valid C# for that comparison to compile.
                    if (sr.Variable == ProgramVariableLabel.ProgramVariableType.Prediction1 ||
                        sr.Variable == ProgramVariableLabel.ProgramVariableType.Prediction2 ||
                        sr.Variable == ProgramVariableLabel.ProgramVariableType.Prediction1Fit ||
                        sr.Variable == ProgramVariableLabel.ProgramVariableType.Prediction2Fit ||
                        sr.Variable == ProgramVariableLabel.ProgramVariableType.MeasurementNumberAndCount ||
                        sr.Variable == ProgramVariableLabel.ProgramVariableType.LotNumber ||
                        sr.Variable == ProgramVariableLabel.ProgramVariableType.SampleNumber ||
                        sr.Variable == ProgramVariableLabel.ProgramVariableType.Prediction1LotAverage ||
                        sr.Variable == ProgramVariableLabel.ProgramVariableType.Prediction1LotStandardDeviation)
                    {
                        RuleTestString += sr.Value + ")";
                    }
                    else if (sr.Variable == ProgramVariableLabel.ProgramVariableType.CreatedDateTime)
                    {
                        // For CreatedDateTime the value is wrapped in DateTime.Parse, giving
                        // "(CreatedDateTime == DateTime.Parse(X))", where X is the value's text as
                        // entered.
                        RuleTestString += "DateTime.Parse(" + sr.Value + "))"; //get the value to compare against           
                    }
                    else
                    {
                        // Any other variable is compared against a string literal, giving for
                        // example "(V != \"abc\")", where V is the variable's name.
                        RuleTestString += "\"" + sr.Value + "\")"; //get the value to compare against           
                    }

                    //Set up the action
                    string RuleActionString = "";

                    if (sr.Action == ScreenRule.ScreenRuleActionType.Beep)
                    {
                        // Each beep owns one Beeps slot, indexed by its order among all beeps.
                        // That is why the index written below is BeepCounter - 1.
                        for (int i = 0; i < ((ScreenRule.BeepAction)sr.ActionDetails).NumberOfBeeps; i++)
                        {
                            BeepCounter++;
                            // Example: a rule with two beeps followed by one with a single beep
                            // writes slots 0 and 1, then slot 2. The generated code then allocates
                            // new int[3].
                            RuleActionString += "\t\t\tBeeps[" + (BeepCounter - 1) + "] = " + ((ScreenRule.BeepAction)sr.ActionDetails).BeepDuration + ";\r\n";
                        }
                    }
                    else if (sr.Action == ScreenRule.ScreenRuleActionType.HideScreenElement)
                    {
                        if (((ScreenRule.HideScreenElementAction)sr.ActionDetails).ElementToHide == null)
                        {
                            // A hide rule with no target is dropped entirely: no test and no
                            // action is emitted for it.
                            ignoreRule = true;
                        }
                        else
                        {
                            RuleActionString += "\t\tint elementNameIndex = Array.IndexOf(ElementName, \"" + ((ScreenRule.HideScreenElementAction)sr.ActionDetails).ElementToHide + "\");\r\n";
                            // A target left out of the element arrays below is not found and needs no hiding.
                            RuleActionString += "\t\tif (elementNameIndex >= 0) Hidden[elementNameIndex] = true;\r\n";
                            // A value that does not parse as a double counts as 0 for the
                            // simulation check below.
                            double test = 0.0;
                            try
                            {
                                test = Double.Parse(sr.Value);
                            }
                            catch
                            {
                                test = 0.0;
                            }
                            // This step requires a Prediction1 that parses as a double whenever a
                            // hide rule has a target. Without a SimulatedEnvironment nothing is
                            // left out.
                            if (se != null && Double.Parse(se.Prediction1) < test)
                            {
                                // Example: simulated Prediction1 "4.2" and rule value "5" give 4.2
                                // < 5, so the target's name is added to ignoreText and that label
                                // is left out of the element arrays. The check uses less-than
                                // whatever condition the rule has.
                                ignoreText.Add(((ScreenRule.HideScreenElementAction)sr.ActionDetails).ElementToHide.ToString());
                            }
                        }
                    }
                    // Rules with actions other than Beep and HideScreenElement are still emitted,
                    // with an empty action body.
                    if (!ignoreRule)
                    {
                        RuleTestStrings.Add(RuleTestString);
                        ruleCode.Add(RuleActionString);
                    }
                }
                else if (elem.GetType().BaseType == typeof(DeviceView.Label))
                {
                    // Check for things that should be ignored because of rules
                    DeviceView.Label let = (DeviceView.Label)elem;
                    // Only direct subclasses of DeviceView.Label reach this branch. Hidden labels
                    // are skipped, except macros, whose call code is still generated.
                    if (!let.Hidden || elem.GetType() == typeof(Macro))
                    {
                        // Labels named in ignoreText by an earlier rule add nothing to any list.
                        if (ignoreText.IndexOf(let.Name) == -1)
                        {
                            // The element should not be ignored keep going with rendering script
                            ElementNames.Add(let.Name);
                            Hiddens.Add(let.Hidden);

                            if (let.FontSize == FontType.Large)
                            {
                                // Font size is emitted as 3 for Large, 2 for Medium and 1 for
                                // anything else.
                                Sizes.Add(3);
                            }
                            else if (let.FontSize == FontType.Medium)
                            {
                                Sizes.Add(2);
                            }
                            else
                            {
                                Sizes.Add(1);
                            }

                            if (let.Alignment == AlignmentType.Right)
                            {
                                AlignsRight.Add(true);
                            }
                            else
                            {
                                AlignsRight.Add(false);
                            }

                            //read the rest of the element
                            if (let.GetType() == typeof(StaticTextLabel))
                            {
                                // Backslashes are doubled before quotes are escaped, so the
                                // backslashes added for quotes are not doubled again. He said "hi"
                                // becomes the literal "He said \"hi\"".
                                Texts.Add("\"" + ((StaticTextLabel)let).Text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
                                Lefts.Add(let.Location.X);
                                Tops.Add(let.Location.Y);
                            }
                            else if (let.GetType() == typeof(Macro))
                            {
                                //generate the string to call the macro                     
                                Texts.Add("\"\"");
                                // A macro's text slot starts as an empty literal. The call below
                                // writes its return value into the same slot, Texts.Count - 1,
                                // since this element's entry was just added.
                                Lefts.Add(let.Location.X);
                                Tops.Add(let.Location.Y);
                                string macroCode = "";
                                if (((Macro)let).Value != null)
                                {
                                    // The plugin instance is held in a variable named after the
                                    // macro in lower case, so a macro M is created as Plugin.M m.
                                    macroCode += "\t\tPlugin." + ((Macro)let).Name + " " + ((Macro)let).Name.ToLower() + " = new Plugin." + ((Macro)let).Name + "();\r\n";
                                    macroCode += "\t\tText[" + (Texts.Count - 1) + "] = ";
                                    macroCode += ((Macro)let).Name.ToLower() + ".Execute(ref Predictions, MeasurementNumberAndCount, ModelName, ModelFits, GPSLocation, FileName, CreatedDateTime, SampleNumberAndLotNumber, SampleNumber, LotNumber, Prediction1LotAverage, Prediction1LotStandardDeviation, FirstWavelength, AbsorbanceSpectra, FirstDerivativeSpectra, SecondDerivativeSpectra, MacroSpectra);\r\n";

                                    if (((Macro)let).Save)
                                    {
                                        // Saved macros take consecutive MacroNames and MacroValues
                                        // slots, and each value is read back from the Text slot
                                        // the call filled.
                                        macroCode += "\t\tMacroNames[" + MacroCounter + "] = \"" + ((Macro)let).Name + "\";\r\n";
                                        macroCode += "\t\tMacroValues[" + MacroCounter + "] = Text[" + (Texts.Count - 1) + "];\r\n";
                                        MacroCounter++;
                                    }
                                }
                                // A macro with no code adds an empty string here, and its text
                                // stays empty.
                                macroScript.Add(macroCode);
                            }
                            else if (let.GetType() == typeof(ProgramVariableLabel))
                            {
                                Lefts.Add(let.Location.X);
                                Tops.Add(let.Location.Y);

                                // add formatting option to program variable label
                                if (((ProgramVariableLabel)let).Format.Trim().Length != 0)
                                {
                                    // With a format, CreatedDateTime passes the format string to
                                    // ToString. Numbers go through the generated code's Format
                                    // call with the format minus its first character, so "F2"
                                    // passes 2.
                                    if (((ProgramVariableLabel)let).Variable == ProgramVariableLabel.ProgramVariableType.CreatedDateTime)
                                    {
                                        try
                                        {
                                            Texts.Add("\"" + ((ProgramVariableLabel)let).Prefix + "\" + " + ((ProgramVariableLabel)let).Variable + ".ToString(\"" + ((ProgramVariableLabel)let).Format + "\") + \"" + ((ProgramVariableLabel)let).Suffix + "\"");
                                        }
                                        catch (Exception) { }
                                    }
                                    else if ((((ProgramVariableLabel)let).Variable == ProgramVariableLabel.ProgramVariableType.Prediction1) || (((ProgramVariableLabel)let).Variable == ProgramVariableLabel.ProgramVariableType.Prediction2))
                                    {
                                        try
                                        {
                                            // The prediction index comes from the enum name:
                                            // Prediction2 loses "Prediction", parses to 2 and
                                            // becomes Predictions[1].
                                            Texts.Add("\"" + ((ProgramVariableLabel)let).Prefix + "\" + Format(Predictions[" + (Int32.Parse((((ProgramVariableLabel)let).Variable).ToString().Replace("Prediction", "")) - 1) + "]," + ((ProgramVariableLabel)let).Format.Substring(1) + ") + \"" + ((ProgramVariableLabel)let).Suffix + "\"");
                                        }
                                        catch (Exception) { }
                                    }
                                    else if ((((ProgramVariableLabel)let).Variable == ProgramVariableLabel.ProgramVariableType.Prediction1Fit) || (((ProgramVariableLabel)let).Variable == ProgramVariableLabel.ProgramVariableType.Prediction2Fit))
                                    {
                                        try
                                        {
                                            // Prediction2Fit loses both "Prediction" and "Fit" and
                                            // maps to ModelFits[1].
                                            Texts.Add("\"" + ((ProgramVariableLabel)let).Prefix + "\" + Format(ModelFits[" + (Int32.Parse((((ProgramVariableLabel)let).Variable).ToString().Replace("Prediction", "").Replace("Fit", "")) - 1) + "]," + ((ProgramVariableLabel)let).Format.Substring(1) + ") + \"" + ((ProgramVariableLabel)let).Suffix + "\"");
                                        }
                                        catch (Exception) { }
                                    }
                                    else if ((((ProgramVariableLabel)let).Variable == ProgramVariableLabel.ProgramVariableType.LotNumber) ||
                                            (((ProgramVariableLabel)let).Variable == ProgramVariableLabel.ProgramVariableType.MeasurementNumberAndCount) ||
                                            (((ProgramVariableLabel)let).Variable == ProgramVariableLabel.ProgramVariableType.SampleNumber) ||
                                        (((ProgramVariableLabel)let).Variable == ProgramVariableLabel.ProgramVariableType.Prediction1LotStandardDeviation) ||
                                            (((ProgramVariableLabel)let).Variable == ProgramVariableLabel.ProgramVariableType.Prediction1LotAverage))
                                    {
                                        try
                                        {
                                            // These variables are passed to Format by name.
                                            Texts.Add("\"" + ((ProgramVariableLabel)let).Prefix + "\" + Format(" + ((ProgramVariableLabel)let).Variable + "," + ((ProgramVariableLabel)let).Format.Substring(1) + ") + \"" + ((ProgramVariableLabel)let).Suffix + "\"");
                                        }
                                        catch (Exception) { }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            Texts.Add("\"" + ((ProgramVariableLabel)let).Prefix + "\" + Format(" + ((ProgramVariableLabel)let).Variable + "," + ((ProgramVariableLabel)let).Format.Substring(1) + ") + \"" + ((ProgramVariableLabel)let).Suffix + "\"");
                                        }
                                        catch (Exception) { }
                                    }
                                }
                                else
                                {
                                    // Without a format, predictions and fits are concatenated as
                                    // they are, and any other variable is converted with ToString.
                                    if ((((ProgramVariableLabel)let).Variable == ProgramVariableLabel.ProgramVariableType.Prediction1) || (((ProgramVariableLabel)let).Variable == ProgramVariableLabel.ProgramVariableType.Prediction2))
                                    {
                                        try
                                        {
                                            Texts.Add("\"" + ((ProgramVariableLabel)let).Prefix + "\" + Predictions[" + (Int32.Parse((((ProgramVariableLabel)let).Variable).ToString().Replace("Prediction", "")) - 1) + "] + \"" + ((ProgramVariableLabel)let).Suffix + "\"");
                                        }
                                        catch (Exception) { }
                                    }
                                    else if ((((ProgramVariableLabel)let).Variable == ProgramVariableLabel.ProgramVariableType.Prediction1Fit) || (((ProgramVariableLabel)let).Variable == ProgramVariableLabel.ProgramVariableType.Prediction2Fit))
                                    {
                                        try
                                        {
                                            Texts.Add("\"" + ((ProgramVariableLabel)let).Prefix + "\" + ModelFits[" + (Int32.Parse((((ProgramVariableLabel)let).Variable).ToString().Replace("Prediction", "").Replace("Fit", "")) - 1) + "] + \"" + ((ProgramVariableLabel)let).Suffix + "\"");
                                        }
                                        catch (Exception) { }
                                    }
                                    else
                                    {
                                        Texts.Add("\"" + ((ProgramVariableLabel)let).Prefix + "\" + " + ((ProgramVariableLabel)let).Variable + ".ToString() + \"" + ((ProgramVariableLabel)let).Suffix + "\"");
                                    }
                                }
                            }
                            else if (let.GetType() == typeof(RatioIndexLabel))
                            {
                                // Ratio formulas are C# expressions in which A[n] stands for the
                                // absorbance at wavelength n.
                                Lefts.Add(let.Location.X);
                                Tops.Add(let.Location.Y);

                                //replace the wave numbers with array indexes
                                string formula = ((RatioIndexLabel)let).Formula;
                                // Each A[n] is replaced by AbsorbanceSpectra[((n -
                                // FirstWavelength) / 3)], an index that treats the spectrum as
                                // stored in steps of 3. The inserted text contains no "A[" (its
                                // "a[" is lower case), so searching again from the start finds the
                                // next unreplaced one.
                                string preString = "AbsorbanceSpectra[";
                                string postString = "]";
                                string preWN = "A[";
                                string postWN = "]";
                                int waveSeekIdx = formula.IndexOf(preWN);
                                while (waveSeekIdx > -1)
                                {
                                    // An "A[" without a closing "]" is left as it is, and the
                                    // compiler reports it.
                                    int waveSeekpostIdx = formula.IndexOf(postWN, waveSeekIdx);
                                    if (waveSeekpostIdx == -1)
                                        break;
                                    string wave = formula.Substring(waveSeekIdx + preWN.Length, waveSeekpostIdx - (waveSeekIdx + preWN.Length));
                                    int waveNM = 0;
                                    if (Int32.TryParse(wave, out waveNM))
                                    {
                                        // n is rounded down to a multiple of 3. A[1000] has
                                        // remainder 1, d is 333, and it becomes
                                        // AbsorbanceSpectra[((999 - FirstWavelength) / 3)]. A
                                        // non-numeric n becomes -1 without rounding.
                                        if (waveNM % 3 != 0)
                                        {
                                            int d = (int)(waveNM / 3.0f);
                                            waveNM = 3 * d;
                                        }
                                    }
                                    else
                                    {
                                        waveNM = -1;
                                    }

                                    string waveIndex = preString + "((" + waveNM + " - FirstWavelength) / 3)" + postString;

                                    formula = formula.Substring(0, waveSeekIdx) + waveIndex + formula.Substring(waveSeekpostIdx + postWN.Length);
                                    waveSeekIdx = formula.IndexOf(preWN);
                                }

                                bool FormattingError = false;
                                // add formatting option to ratio index label
                                if (((RatioIndexLabel)let).Format.Trim().Length != 0)
                                {
                                    // As with program variables, the format loses its first
                                    // character before reaching Format.
                                    try
                                    {
                                        Texts.Add("\"" + ((RatioIndexLabel)let).Prefix + "\" + Format(" + formula + "," + ((RatioIndexLabel)let).Format.Substring(1) + ") + \"" + ((RatioIndexLabel)let).Suffix + "\"");
                                    }
                                    catch (Exception)
                                    {
                                        FormattingError = true;
                                    }
                                }

                                // Without a format, or if building the formatted text threw, the
                                // formula's ToString result is used instead.
                                if (FormattingError || ((RatioIndexLabel)let).Format.Trim().Length == 0)
                                {
                                    Texts.Add("\"" + ((RatioIndexLabel)let).Prefix + "\" + " + formula + ".ToString() + \"" + ((RatioIndexLabel)let).Suffix + "\"");
                                }
                            }
                        }
                    }
                }
            }

            //create the script for the screen elements
            string sScreenElementsCode = "";
            // Array sizes come from the list counts and the two counters gathered above.
            sScreenElementsCode +=
                "\t\tHidden = new bool[" + Hiddens.Count + "];\r\n" +
                "\t\tElementName = new string[" + ElementNames.Count + "];\r\n" +
                "\t\tText = new string[" + Texts.Count + "];\r\n" +
                "\t\tLeft = new int[" + Lefts.Count + "];\r\n" +
                "\t\tTop = new int[" + Tops.Count + "];\r\n" +
                "\t\tFontSize = new int[" + Sizes.Count + "];\r\n" +
                "\t\tAlignRight = new bool[" + AlignsRight.Count + "];\r\n" +
                "\t\tBeeps = new int[" + BeepCounter + "];\r\n" +
                "\t\tMacroNames = new string[" + MacroCounter + "];\r\n" +
                "\t\tMacroValues = new string[" + MacroCounter + "];\r\n";

            sScreenElementsCode += "\r\n\r\n";

            //display the elements
            for (int x = 0; x < Texts.Count; x++)
            {
                // Booleans print as "True" or "False", so ToLower turns them into C# literals.
                sScreenElementsCode += "\t\tHidden[" + x + "] = " + Hiddens[x].ToString().ToLower() + ";\r\n" +
                                       "\t\tElementName[" + x + "] = \"" + ElementNames[x] + "\";\r\n" +
                                       "\t\tText[" + x + "] = " + Texts[x] + ";\r\n" +
                                       "\t\tLeft[" + x + "] = " + Lefts[x] + ";\r\n" +
                                       "\t\tTop[" + x + "] = " + Tops[x] + ";\r\n" +
                                       "\t\tFontSize[" + x + "] = " + Sizes[x] + ";\r\n" +
                                       "\t\tAlignRight[" + x + "] = " + AlignsRight[x].ToString().ToLower() + ";\r\n" +
                                       "\r\n";
            }
            sScreenElementsCode += "\r\n\r\n";

            //display the rules
            for (int x = 0; x < RuleTestStrings.Count; x++)
            {
                // Each rule becomes a block such as if (Prediction1 > 5) { Beeps[0] = d; }, with
                // the action lines inside the braces.
                sScreenElementsCode += "\t\tif " + RuleTestStrings[x] + "\r\n" +
                                       "\t\t{\r\n" +
                                       ruleCode[x] +
                                       "\t\t}\r\n";
            }
            sScreenElementsCode += "\r\n\r\n";

            //display the macros
            foreach (string val in macroScript)
            {
                // Macro calls come after the element assignments, so the values they write replace
                // the empty text set for their slots.
                sScreenElementsCode += val;
            }
            sScreenElementsCode += "\r\n\r\n";

            //read the code from the template file
            string Code = File.ReadAllText("ModelTemplateCode.cs.txt");
            //replace the code markers with the real code
            Code = Code.Replace("%ModelCode%", sScreenElementsCode);

            //check the code for compiler errors
            CompilerUtils.CleanEnvironment();

            // CleanEnvironment runs before any file is written, and Compile only after all of
            // them. The template path is relative and resolves against the current directory,
            // while Model.cs and the macro files go to the application base folder.
            string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Model.cs");
            File.WriteAllText(filePath, Code);

            // Each macro with code is written to its own file named after the macro, with
            // %MacroName% replaced by that name.
            foreach (Macro m in currentModel.Macros)
            {
                if (m.Value != null)
                {
                    string macroFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, m.Name + ".cs");
                    string macroValue = m.Value.Replace("%MacroName%", m.Name);
                    File.WriteAllText(macroFilePath, macroValue);
                }
            }

            //write the transform macro
            if (currentModel.TransformMacroEnabled)
            {
                // The transform macro is written as it is, with no placeholder replaced.
                string macroFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TransformMacro.cs");
                File.WriteAllText(macroFilePath, currentModel.TransformMacro);
            }

            bool CompileSuccessful = CompilerUtils.Compile();

            if (CompileSuccessful)
            {
                // The compiled DLL is executed to draw the preview. Only when this succeeds does
                // the method return true and clear any earlier error icon.
                if (AssemblyUtils.ExceuteModelCode(CompilerUtils.resultingDLL))
                {
                    result = true;
                    errDeviceView.Clear();
                }
                else
                {
                    //show that there was an error
                    errDeviceView.SetIconAlignment(picPreview, ErrorIconAlignment.TopRight);
                    // Execution failures show the message of AssemblyUtils.LastExecutionError;
                    // compile failures below show the compiler's response text.
                    errDeviceView.SetError(picPreview, "Error rendering screen preview!\r\n\r\nCompiler Response:\r\n" + AssemblyUtils.LastExecutionError.Message.ToString());
                }
            }
            else
            {
                errDeviceView.SetIconAlignment(picPreview, ErrorIconAlignment.TopRight);
                errDeviceView.SetError(picPreview, "Error rendering screen preview!\r\n\r\nCompiler Response:\r\n" + CompilerUtils.compilerResponse);
            }
		
		// false comes back on either failure, with the error shown on picPreview.
		return result;
	  }
    }
}
