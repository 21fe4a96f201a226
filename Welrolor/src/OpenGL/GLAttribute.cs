/*
 * Holds a named vertex attribute array with its shader location and OpenGL buffer handle, and can
 * write its items as a JavaScript Float32Array literal. Replacing the handle queues the previous
 * one with GLRecycleBin for deletion. AttributeDescription only carries a name, location and data
 * type string.
 */
namespace OpenGL
{
    using System.Text;

    internal class AttributeDescription
    {
        public string Name { get; set; }
        public int Location { get; set; }
        public string DataType { get; set; }
    }

    internal class GLAttribute<T>
    {
        uint _vboHandle = 0;

        public GLAttribute(string name, int location, T[] items)
        {
            Name = name;
            Location = location;
            Items = items;
        }

        public string Name { get; }

        public int Location { get; set; }

        public T[] Items { get; }

        public uint VboHandle
        {
            get { return _vboHandle; }
            // The old handle is queued only when the value actually changes, so assigning the
            // current handle again does not schedule a live buffer for deletion.
            set
            {
                if (_vboHandle != value)
                {
                    GLRecycleBin.AddVboToDeleteList(_vboHandle);
                    _vboHandle = value;
                }
            }
        }

        /// <summary>
        /// Writes six items per line and puts a comma after every item except the last. For
        /// example, 8 items give one line of six items and a second line of two.
        /// </summary>
        public string ToJsonString(int indent)
        {
            StringBuilder sb = new StringBuilder();
            string indentStr = "".PadLeft(indent);
            sb.AppendLine(indentStr + Name + " : new Float32Array([");

            indentStr = "".PadLeft(indent + 2);
            int reportAfter = 6;
            bool needsIndent = true;
            for (int i = 0; i < Items.Length; i++)
            {
                if (needsIndent)
                    sb.Append(indentStr);
                needsIndent = false;

                sb.Append(Items[i].ToString());
                if (i < Items.Length - 1)
                    sb.Append(",");
                if ((i % reportAfter) == reportAfter - 1)
                {
                    sb.AppendLine();
                    needsIndent = true;
                }
            }

            // If the last item already ended a line, no extra newline is written before the
            // closing bracket.
            if (!needsIndent)
                sb.AppendLine();
            sb.Append("".PadLeft(indent) + "])");
            return sb.ToString();
        }
    }
}
