/*
 * Command-line example that stores the titles given after an ODBC connection string as rows of a
 * books table, then reads, counts and deletes them. Main points the DefaultData statics at the
 * database and creates the table if needed. It then inserts each title through Save with ids 1
 * upward, revises the first title, and lists every row through BookControl. Last it counts the
 * rows that have the revised title and deletes each inserted book.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using ELDELIA.DAO;

namespace Books
{
    /// <summary>
    /// A row of the books table, as the SQL that is run for it.
    /// </summary>
    class Book : IEntity
    {
        public int Id;
        public string Title;

        // The title is bound as a parameter: ODBC takes the "?" values in the sorted order of their keys.
        public Hashtable Params { get { return new Hashtable { { "1", Title }, { "2", Id } }; } }

        /// <summary>
        /// Insert and update put the title first and the id second, to match the keys of Params:
        /// for Id 1 and Title "Dune", key "1" fills the first ? with Dune and key "2" fills the
        /// second ? with 1.
        /// </summary>
        public string GetInsertStr() { return "INSERT INTO books (title, id) VALUES (?, ?)"; }
        public string GetUpdateStr() { return "UPDATE books SET title = ? WHERE id = ?"; }
        /// <summary>
        /// Delete and select by key write the value into the SQL text itself instead of binding it.
        /// </summary>
        public string GetDeleteStr() { return "DELETE FROM books WHERE id = " + Id; }
        public string GetSelectAllStr() { return "SELECT id, title FROM books ORDER BY id"; }
        public string GetSelectPKStr(string PKValue) { return "SELECT id, title FROM books WHERE id = " + PKValue; }
    }

    class BookControl : DefaultControl { }

    class Program
    {
        /// <summary>
        /// Each call gets its own DAO from the DefaultData settings, binds the book's Params, runs
        /// the statement and closes the DAO, returning the row count from RunSql.
        /// </summary>
        static int Save(string sql, Book book)
        {
            ICommonDAO dao = DataFactory.GetDao();
            dao.CommandText = sql;
            dao.CommandParams = book.Params;
            int rows = dao.RunSql();
            dao.Close();
            return rows;
        }

        static int Main(string[] args)
        {
            // At least one title is required, so books[0] below always exists.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Books \"<ODBC connection string>\" <title> [<title> ...]");
                return 1;
            }
            // The parameterless GetDao calls read these two statics, so they are set before the
            // first such call.
            DefaultData.DAOType = ProviderType.Odbc;
            DefaultData.ConnectionString = args[0];

            ICommonDAO dao = DataFactory.GetDao();
            dao.CommandText = "CREATE TABLE IF NOT EXISTS books (id INT PRIMARY KEY, title VARCHAR(200))";
            dao.RunSql();
            dao.Close();

            BookControl control = new BookControl();
            List<Book> books = new List<Book>();
            // Ids follow argument positions: the first title gets id 1, the second id 2.
            for (int i = 1; i < args.Length; i++)
            {
                Book book = new Book { Id = i, Title = args[i] };
                Save(book.GetInsertStr(), book);
                books.Add(book);
                Console.WriteLine("inserted {0}: {1}", book.Id, book.Title);
            }

            books[0].Title += " (revised)";
            Save(books[0].GetUpdateStr(), books[0]);
            Console.WriteLine("updated {0}: {1}", books[0].Id, books[0].Title);

            foreach (DataRow row in control.GetAll(books[0]).Rows)
            {
                Console.WriteLine("{0}\t{1}", row["id"], row["title"]);
            }

            dao = DataFactory.GetDao();
            dao.CommandText = "SELECT COUNT(*) FROM books WHERE title = ?";
            // With a single ? the key name does not affect which value is bound.
            dao.CommandParams = new Hashtable { { "title", books[0].Title } };
            Console.WriteLine("books titled '{0}': {1}", books[0].Title, dao.GetScalar());
            dao.Close();

            int deleted = 0;
            foreach (Book book in books)
            {
                // Delete returns the rows it removed. Removing every inserted row leaves ids 1
                // upward free again, and the next run starts from 1.
                deleted += control.Delete(book);
            }
            Console.WriteLine("deleted {0} rows", deleted);
            return 0;
        }
    }
}
