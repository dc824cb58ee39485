using Avalonia;
using System.Collections.Generic;

namespace PowerpointGen
{
    //parsed from the AI's json stream (or through markdown)
    public sealed class SlideInstance
    {
        /// <summary>
        /// Used when the slide has no {type=…} or {typeid=…} line.
        /// </summary>
        public string TypeId = "content";
        //background overrides
        public RgbColor BackgroundColor;
        public string BackgroundImagePath;
        /// <summary>
        /// Null means the slide keeps its definition's margin.
        /// </summary>
        public Thickness? Margin;
        //contents of the slide to be parsed by Renders
        //markdown is parsed into these blocks using the key as the block id
        public List<BlockInstance> Blocks = new List<BlockInstance>(); 
        //the content word doc, with their speaker notes on the row below.
        public string? Notes { get; set; }
    }

    public sealed class BlockInstance
    {
        /// <summary>
        /// An empty BlockId holds the slide's body text, meaning the lines that were not
        /// {key=value}.
        /// </summary>
        public string BlockId = "";
        public string Text = "";
    }
} 
