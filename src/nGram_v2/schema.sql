create table ngrams (id integer identity primary key, ngram nvarchar(400), length int);
create table leads_ngrams (leadid int, ngramid int, position int);
